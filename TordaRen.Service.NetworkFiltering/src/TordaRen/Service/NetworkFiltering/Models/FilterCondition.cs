/*
 * One match rule for a filter: the field's GUID, how it is compared, and the value compared
 * against.
 */
namespace TordaRen.Service.NetworkFiltering.Models;

internal readonly struct FilterCondition(Guid fieldKey, MatchType matchType, ConditionValue value)
{
    public Guid FieldKey { get; } = fieldKey;
    public MatchType MatchType { get; } = matchType;
    public ConditionValue Value { get; } = value;
}
