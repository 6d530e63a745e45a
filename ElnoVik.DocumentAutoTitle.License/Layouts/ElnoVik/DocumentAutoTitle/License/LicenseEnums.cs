/*
 * Each member's position gives its value, starting at zero: one enum indexes the delimited fields
 * of a license string, the other the parts of license file data.
 */
using System;

namespace ElnoVik.DocumentAutoTitle.License.Layouts.ElnoVik.DocumentAutoTitle.License
{
	public enum LicenseFieldName : int
	{
		ServerID,
		LastUpdatedDate,
		NumOfDays,
		InstalledDate,
		IsTrial,
		EndDate,
		Unregistered,
		InvalidLicense,
		LicenseKey,
		LicenseFileData,
		LicensedDate
	}

	public enum LicenseFileData : int
	{
		LicensingURL,
		Guid,
		LicenseCount,
		AllKeys,
		CompanyDetails
	}
}
