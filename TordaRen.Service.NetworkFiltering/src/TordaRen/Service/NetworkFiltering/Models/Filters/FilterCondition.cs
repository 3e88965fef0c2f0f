/*
 * One WFP match condition: a field, a match type and a value. Copying this struct copies the
 * ConditionValue's reference to its pinned storage, so ValuePtr stays valid while any copy is
 * reachable.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Windows.Win32;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

namespace TordaRen.Service.NetworkFiltering.Models.Filters;

internal readonly struct FilterCondition
{
    public FilterCondition(
        Guid fieldKey,
        MatchType matchType,
        in ConditionValue conditionValue)
    {
        FieldKey = fieldKey;
        MatchType = matchType;
        ConditionValue = conditionValue;
    }

    public Guid FieldKey { get; }
    public MatchType MatchType { get; }
    public ConditionValue ConditionValue { get; }
}
