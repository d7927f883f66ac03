/*
 * Kind of property; Apartment is 0, the default value.
 */
namespace TeldaRex.Domain.Enums;

public enum PropertyType
{
    Apartment = 0,
    Villa = 1,
    Plot = 2,
    Commercial = 3,
    Other = 4
}
