// Stand-in (part of the licence client, see LicenseClient.cs): the answer of a key check, as the
// licence client library behind ActivationForm returns it.
using System.Collections.Generic;

/// <summary>
/// Result of a request: a success flag, the decrypted payload and an error text; any of them may be
/// null or default.
/// </summary>
public sealed class ConfigEntry
{
	private bool _isSuccess;
	private Dictionary<string, object> _decryptData;
	private string _errorMessage;

	internal ConfigEntry(bool isSuccess, Dictionary<string, object> decryptData, string errorMsg)
	{
		SetEnabled(isSuccess);
		SetProperties(decryptData);
		SetLabel(errorMsg);
	}

	public bool IsEnabled() => _isSuccess;
	internal void SetEnabled(bool value) => _isSuccess = value;

	public Dictionary<string, object> GetOptions() => _decryptData;
	internal void SetProperties(Dictionary<string, object> value) => _decryptData = value;

	public string GetLabel() => _errorMessage;
	internal void SetLabel(string value) => _errorMessage = value;
}
