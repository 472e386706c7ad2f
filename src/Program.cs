using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

using MimeKit;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Net.Imap;
using MailKit.Security;

using IniParser;
using IniParser.Model;

using ListUtlNS;
using DataBaseUtl;

/// <summary>
/// The numeric values are explicit; renumbering would change what any stored or exchanged integer
/// means.
/// </summary>
internal enum eMailProtocol {
    POP3 = 0
    , IMAP = 1
}

internal enum eFILETYPE {
    UNKNOWN = 0
    ,
    DEVICEIMPORT = 1
    ,
    DEVICEDATA = 2
    ,
    EVENTDATA = 3
    ,
    SERVER_PRTLIST = 4
    ,
    REPLY = 5
    ,
    NOTE = 6
    ,
    LOGFILE = 7
    ,
    CLIENT_DEVICELIST = 8
    ,
    INVALID_EMAIL = 9
    ,
    USERSCSV = 10
    ,
    USERSXML = 11
    ,
    DEVICESXML = 12
    ,
    CLIENTANNOUNCEMENT = 13
}

/// <summary>
/// These imports omit SetLastError, so Marshal.GetLastWin32Error is not reliable after a failed
/// call.
/// </summary>
internal static class NativeMethods {
    [DllImport("kernel32.dll")]
    public static extern IntPtr LoadLibrary(string dllToLoad);
    [DllImport("kernel32.dll")]
    public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);
    [DllImport("kernel32.dll")]
    public static extern bool FreeLibrary(IntPtr hModule);
}
