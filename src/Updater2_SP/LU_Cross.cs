/*
 * Defines two int enums: ItemField, with 17 consecutive values from 0 to 16, and BrandName, with
 * five values from 0 to 4.
 */
using System.Management;            //WMI
using Microsoft.Win32;

namespace Updater2_SP
{
    public enum ItemField : int
    {
        TYPE = 0,
        VERSION = 1,
        INSTALLFILE = 2,
        FILESIZE = 3,
        REBOOT = 4,
        CLASS = 5,
        DISPLAY_NAME = 6,
        EXECTUE_CMD = 7,
        PUBLISHER = 8,
        DESCRIPTION = 9,
        CURRENT_USER = 10,
        LOCAL_PATH = 11,
        STATUS = 12 ,
        GUID = 13 ,
        ACTION = 14,
        INSTALLTYPE = 15,
        SNRANGE = 16,

    }

    /// <summary>
    /// Values run from 0 to 4 with no gaps.
    /// </summary>
    public enum BrandName : int
    {
        ALRIRIO = 0,
        GATEWAY = 1,
        PACKARDBELL = 2,
        EMACHINES = 3,
        FOUNDER = 4,
    }
}
