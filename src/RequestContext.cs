using System.Collections.Generic;

/// <summary>
/// Result of a request: a success flag, the decrypted payload and an error text; any of them may be
/// null or default.
/// </summary>
internal sealed class RequestContext
{
	private bool _isSuccess;
	private Dictionary<string, object> _decryptData;
	private string _errorMessage;

	internal RequestContext(bool isSuccess, Dictionary<string, object> decryptData, string errorMsg)
	{
		SetEnabled(isSuccess);
		SetProperties(decryptData);
		SetLabel(errorMsg);
	}

	internal bool GetEnabled() => _isSuccess;
	internal void SetEnabled(bool value) => _isSuccess = value;

	internal Dictionary<string, object> GetProperties() => _decryptData;
	internal void SetProperties(Dictionary<string, object> value) => _decryptData = value;

	internal string GetLabel() => _errorMessage;
	internal void SetLabel(string value) => _errorMessage = value;
}
