/*
 * Reads, stores and clears the license data, held as one string.
 */
namespace Ixrovik.Settings;

public interface ILicenseStore
{
	string GetLicenseData();
	void StoreLicenseData(string signedBlob);
	void ClearLicenseData();
}
