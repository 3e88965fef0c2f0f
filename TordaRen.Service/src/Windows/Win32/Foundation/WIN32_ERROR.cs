namespace Windows.Win32.Foundation;

/// <summary>The Win32 error codes the IP helper calls here are checked against.</summary>
internal enum WIN32_ERROR : uint
{
	NO_ERROR = 0,
	ERROR_FILE_NOT_FOUND = 2,
	ERROR_INVALID_PARAMETER = 87,
	ERROR_NOT_FOUND = 1168,
	ERROR_OBJECT_ALREADY_EXISTS = 5010,
}
