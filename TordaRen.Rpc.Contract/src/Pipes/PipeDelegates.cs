namespace TordaRen.Rpc.Contract.Pipes;

/// <summary>One turn of work on a pipe held exclusively.</summary>
public delegate Task UseExclusive(PipeStreamExclusive pipe, CancellationToken stopToken);

/// <summary>Builds the response to one request.</summary>
public delegate Task<TResponse> GetResponse<TRequest, TResponse>(TRequest request, CancellationToken token);
