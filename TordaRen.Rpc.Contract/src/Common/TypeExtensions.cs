namespace TordaRen.Rpc.Contract.Common;

public static class TypeExtensions
{
    private const string VoidTaskResultTypeName = "VoidTaskResult";

    /// <summary>
    /// Returns the result type of the Task returned by the method, or null for a non-generic Task.
    /// </summary>
    public static Type GetTypeOfGenericTask(this Type targetType, string methodName)
    {
        // guaranteed to be there because no overloads
        var method = targetType.GetMethod(methodName) ??
            throw new InvalidOperationException($"Cannot find method {targetType.GetReadableName()}.{methodName}(...)");
        var (IsTask, TaskType) = GetResultOfTaskType(method.ReturnType);
        if (!IsTask)
        {
            throw new InvalidOperationException($"Cannot execute non-Task methods. Expected Task or Task<T>. Method: {targetType.GetReadableName()}.{methodName}(...)");
        }
        return TaskType;
    }

    /// <summary>
    /// IsTask holds for any type implementing IAsyncResult. TaskType is null when there is no
    /// generic argument or when the first one is named VoidTaskResult.
    /// </summary>
    public static TaskTypeDescription GetResultOfTaskType(this Type returnType)
    {
        // definitely an ASYNC method
        var hasVoidTask = returnType.GetInterfaces().FirstOrDefault(t => t == typeof(IAsyncResult)) != null;
        var possibleGeneric = returnType.GetGenericArguments();
        if (possibleGeneric.Length == 0 || possibleGeneric[0].Name == VoidTaskResultTypeName)
        {
            return new(hasVoidTask, null);
        }

        // Only the first generic argument counts, so Task<String> gives String.
        return new(hasVoidTask, possibleGeneric[0]);
    }

    public record struct TaskTypeDescription(bool IsTask, Type TaskType);
}
