using System.Text.Json.Serialization;
using TordaRen.Rpc.Contract.Common;

namespace TordaRen.Rpc.Contract.Data;

/// <summary>
/// Represents a structured information set about a type that is available on a side of the communication.
/// </summary>
/// <param name="TypeName">The readable type name used by both processes.</param>
public readonly record struct TypeInformation(
    string TypeName
)
{
    /// <summary>
    /// The name is kept as given with no validation; equality compares it ordinally and
    /// case-sensitively.
    /// </summary>
    public static TypeInformation FromString(string typeName)
    {
        return new TypeInformation(typeName);
    }

    public static TypeInformation FromType(Type type)
    {
        return new TypeInformation(type.GetReadableName());
    }
}
