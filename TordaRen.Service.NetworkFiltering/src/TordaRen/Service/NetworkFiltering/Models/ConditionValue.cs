/*
 * Pairs a condition's raw value with the DataType describing how to read it.
 */
namespace TordaRen.Service.NetworkFiltering.Models;

internal readonly struct ConditionValue(DataType dataType, object value)
{
    public DataType DataType { get; } = dataType;
    public object Value { get; } = value;
}
