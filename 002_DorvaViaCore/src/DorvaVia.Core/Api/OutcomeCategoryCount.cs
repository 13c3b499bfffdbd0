/*
 * Immutable count for one group and sub-category pair, with value-based equality as a record.
 */
namespace DorvaVia.Core.Api;

public sealed record OutcomeCategoryCount(string Group, string Sub, int Count);
