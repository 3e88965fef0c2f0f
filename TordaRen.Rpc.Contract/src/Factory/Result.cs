namespace TordaRen.Rpc.Contract.Pipes;

/// <summary>
/// A discriminated union of a passing <see cref="TValue"/> or an error <see cref="TError"/>.  
/// </summary>
/// <typeparam name="TValue">A value that is winning in this case</typeparam>
/// <typeparam name="TError">An error that is losing in this case</typeparam>
public readonly struct Result<TValue, TError>
{
	/// <summary>
	/// Creates a new successful <see cref="Result{TValue,TError}"/> instance
	/// </summary>
	/// <param name="value"></param>
	private Result(TValue value)
	{
		// The unused slot holds a default value; every member checks _isOk before reading either
		// field.
		_error = default!;
		_isOk = true;
		_value = value;
	}

	/// <summary>
	/// Creates a new erroneous <see cref="Result{TValue,TError}"/> instance
	/// </summary>
	/// <param name="error"></param>
	private Result(TError error)
	{
		_value = default!;
		_isOk = false;
		_error = error;
	}

	/// <summary>
	/// Explicit factory for when the implicit conversions are ambiguous, such as when TValue and
	/// TError are the same type.
	/// </summary>
	public static Result<TValue, TError> FromValue(TValue value) => new(value);

	/// <summary>
	/// Evaluates this instance and returns its contained value when successful, calls <paramref name="tryRecover"/> to get alternative value or update error state
	/// </summary>
	/// <param name="tryRecover"></param>
	/// <returns></returns>
	public TValue Unwrap(Func<TError, TValue> tryRecover)
	{
		if (_isOk)
			return _value;
		return tryRecover(_error);
	}

	/// <summary>
	/// Returns a <typeparamref name="R"/> value, transformed from the success value or recovered from the error.
	/// </summary>
	/// <param name="transform"></param>
	/// <param name="tryRecover"></param>
	/// <typeparam name="R"></typeparam>
	/// <returns></returns>
	public R UnwrapAs<R>(Func<TValue, R> transform, Func<TError, R> tryRecover)
	{
		if (_isOk)
			return transform(_value);
		return tryRecover(_error);
	}

	/// <summary>
	/// Returns the transformed result from <see cref="Result{TValOther,TError}"/> established from the encapsulated value in success, otherwise returns the error.
	/// </summary>
	/// <param name="mapValue"></param>
	/// <returns></returns>
	public Result<TValOther, TError> Select<TValOther>(Func<TValue, Result<TValOther, TError>> mapValue)
	{
		if (_isOk)
			return mapValue(_value);

		// Relies on the implicit TError conversion; mapValue is not invoked on the error path.
		return _error;
	}

	/// <summary>
	/// Maps the possible error to another error type by given function <paramref name="mapError"/>, keeping a successful value as it is
	/// </summary>
	/// <param name="mapError"></param>
	/// <typeparam name="ErrOther"></typeparam>
	/// <returns></returns>
	public Result<TValue, ErrOther> SelectError<ErrOther>(Func<TError, ErrOther> mapError)
	{
		if (_isOk)
			return _value;
		
		return mapError(_error);
	}

	/// <summary>
	/// Asynchronous version of <see cref="Select{TValOther}"/>
	/// </summary>
	/// <param name="mapValue"></param>
	/// <typeparam name="TValOther"></typeparam>
	/// <returns></returns>
	public async Task<Result<TValOther, TError>> SelectAsync<TValOther>(Func<TValue, Task<Result<TValOther, TError>>> mapValue)
	{
		// The error path completes without calling or awaiting mapValue.
		if (_isOk)
			return await mapValue(_value);

		return _error;
	}

	/// <summary>
	/// Performs implicit conversion from <see cref="TValue"/> to <see cref="Result{TValue,TError}"/>.
	/// </summary>
	/// <param name="value">The value to wrap as a successful result.</param>
	/// <returns>A successful instance containing the provided value.</returns>
	public static implicit operator Result<TValue, TError>(TValue value) => new(value);

	/// <summary>
	/// Performs implicit conversion from <see cref="TError"/> to <see cref="Result{TValue,TError}"/>.
	/// </summary>
	/// <param name="err">The error to wrap as a failed result.</param>
	/// <returns>An erroneous instance containing the provided error.</returns>
	public static implicit operator Result<TValue, TError>(TError err) => new(err);

	/// <summary>
	/// Allows to peek whether the result is a success and get its value out.
	/// </summary>
	/// <param name="peek"></param>
	/// <returns>Whether an object value is available</returns>
	public bool IsFit(Func<TValue, bool> peek) => _isOk && peek(_value);

	/// <summary>
	/// The error state.
	/// </summary>
	private readonly TError _error;

	/// <summary>
	/// The success value state.
	/// </summary>
	private readonly TValue _value;

	/// <summary>
	/// A default instance has _isOk false, so it reads as a failure carrying default TError.
	/// </summary>
	private readonly bool _isOk;
}
