/*
 * A person's relationship, relative to Self; Self is 0, the default value.
 */
namespace TeldaRex.Domain.Enums;

public enum RelationshipType
{
    Self = 0,
    Spouse = 1,
    Child = 2,
    Parent = 3,
    Other = 4
}
