/*
 * Pairs a subcategory name with an optional necessity, null unless given.
 */
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Categorization;

public sealed record DefaultSubCategory(string Name, CategoryNecessity? Necessity = null);
