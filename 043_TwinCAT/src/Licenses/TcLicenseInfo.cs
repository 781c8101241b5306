/*
 * Turns one raw license record read from a device into a read-only object. It keeps the name, the
 * order id and the AmsNetId of the source device next to the record's decoded fields. All values
 * are computed once in the constructor and are only read afterwards.
 */
namespace TwinCAT.Licenses;

using System;
using System.ComponentModel;
using TwinCAT.Ads;

[EditorBrowsable(EditorBrowsableState.Never)]
public class TcLicenseInfo
{
    public TcLicenseInfo(string name, string orderId, _TcLicenseOnlineInfo info, AmsNetId context)
    {
        this._context = context;
        this._name = name;
        this._id = info.licenseId;
        // A zero expire time gives a null ExpireTime, meaning no expiry date. Any other value is
        // read as a Windows FILETIME in UTC.
        if (info.expireTime == 0L)
        {
            this._expireTime = null;
        }
        else
        {
            this._expireTime = new DateTime?(DateTime.FromFileTimeUtc(info.expireTime));
        }
        // Only the low 16 bits of result form ValidityCode; for example, 0x00050007 gives 0x0007.
        this._validityCode = (LicenseLevel)(info.result & ushort.MaxValue);
        // Valid is tested on the full 32-bit result, not the masked code. HasFlag is true only
        // when every bit of Mask_Severity is set.
        this._valid = !((LicenseLevel)info.result).HasFlag(LicenseLevel.Mask_Severity);
        this._availableLicenses = (int)info.count;
        this._usedLicenses = (int)info.used;
        this._volumeNo = (int)info.volumeNo;
        this._orderId = orderId;
    }

    public Guid Id
    {
        get
        {
            return this._id;
        }
    }

    public string OrderID
    {
        get
        {
            return this._orderId;
        }
    }

    public string Name
    {
        get
        {
            return this._name;
        }
    }

    public DateTime? ExpireTime
    {
        get
        {
            return this._expireTime;
        }
    }

    public LicenseLevel ValidityCode
    {
        get
        {
            return this._validityCode;
        }
    }

    public bool Valid
    {
        get
        {
            return this._valid;
        }
    }

    public int AvailableLicenses
    {
        get
        {
            return this._availableLicenses;
        }
    }

    public int UsedLicenses
    {
        get
        {
            return this._usedLicenses;
        }
    }

    public int VolumeNo
    {
        get
        {
            return this._volumeNo;
        }
    }

    public AmsNetId Context
    {
        get
        {
            return this._context;
        }
    }

    Guid _id;

    string _orderId;

    string _name;

    DateTime? _expireTime;

    LicenseLevel _validityCode;

    bool _valid;

    int _availableLicenses;

    int _usedLicenses;

    int _volumeNo;

    AmsNetId _context;
}
