/*
 * The ordinals of LicenseFieldName give each field's position in a "|-*-|"-separated decrypted
 * license record; the index methods count separators using these numbers, so renumbering changes
 * which field is read.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
namespace ElnoVik.DocumentAutoTitle
{
    public enum LicenseFieldName
    {
        ServerID = 0,
        LastUpdatedDate = 1,
        NumOfDays = 2,
        InstalledDate = 3,
        IsTrial = 4,
        EndDate = 5,
        Unregistered = 6,
        InvalidLicense = 7,
        LicenseKey = 8,
        LicenseFileData = 9,
        LicensedDate = 10
    }

    public enum LicenseFileData
    {
        LicensingURL = 0,
        Guid = 1,
        LicenseCount = 2,
        AllKeys = 3,
        CompanyDetails = 4
    }


}
