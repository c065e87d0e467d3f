/*
 * Describes one connection profile stored as a SQLite row: main and backup server settings, device
 * and HTTP basic credentials, and branding images. Name, MainServerHost, MainServerPort and
 * IsAutoStartEnabled notify through the ObservableObject base, while the rest are plain
 * properties. GetServerParameters turns either server's fields into an endpoint object. Clone
 * makes an independent copy, including fresh image arrays.
 */
using Zenmetix.Vision.Model.Constants;
using SQLite;

namespace Zenmetix.Vision.Model.Models;

[Table("ConfigurationProfile")]
public class ConfigurationProfile : IdentifiableObject, ICloneable
{
    /// <summary>
    /// These are the defaults used by the initialisers below. The setters in this class store any
    /// integer, so nothing here checks timeouts against the Min and Max pairs.
    /// </summary>
    public const int DefaultServerPort = 80;
    public const int DefaultLoginTimeout = 60;
    public const int LoginTimeoutMin = 1;
    public const int LoginTimeoutMax = 600;
    public const int DefaultTimeout = 10;
    public const int TimeoutMin = 1;
    public const int TimeoutMax = 600;

    private string _deviceUsername = "";
    private string _mainServerHost = "";
    private int _mainServerPort = DefaultServerPort;
    private string _name = "";

    public string Name
    {
        get => _name;
        // SetProperty stores the value and raises PropertyChanged only when it differs from the
        // current one.
        set => SetProperty(ref _name, value);
    }

    public string MainServerHost
    {
        get => _mainServerHost;
        set => SetProperty(ref _mainServerHost, value.Trim());
    }

    public int MainServerPort
    {
        get => _mainServerPort;
        set => SetProperty(ref _mainServerPort, value);
    }

    public int MainServerTimeout { get; set; } = DefaultTimeout;

    public int MainServerLoginTimeout { get; set; } = DefaultLoginTimeout;

    public bool IsTlsEnabledOnMainServer { get; set; }

    public bool IsBackupServerEnabled { get; set; }

    public string BackupServerHost { get; set; } = "";

    public int BackupServerPort { get; set; } = DefaultServerPort;

    public int BackupServerTimeout { get; set; } = DefaultTimeout;

    public int BackupServerLoginTimeout { get; set; } = DefaultLoginTimeout;

    public bool IsTlsEnabledOnBackupServer { get; set; }

    public bool IsCertificateValidationEnabled { get; set; } = true;

    public string DeviceName { get; set; } = "";

    public string DeviceUsername
    {
        get => _deviceUsername;
        // Trimmed like MainServerHost but stored directly, so no change notification fires.
        set => _deviceUsername = value.Trim();
    }

    public string DevicePassword { get; set; } = "";

    public bool IsHttpBasicAuthenticationEnabled { get; set; }

    public string HttpBasicAuthenticationUsername { get; set; } = "";

    public string HttpBasicAuthenticationPassword { get; set; } = "";
    
    /// <summary>
    /// Images start as empty arrays rather than null, which Clone needs because it reads their
    /// Length.
    /// </summary>
    public byte[] ByodLogo { get; set; } = [];
    public byte[] ByodBackgroundImg { get; set; } = [];
    public bool HasCustomByodLogo { get; set; }
    public bool HasCustomByodBackgroundImg { get; set; }
    public string ByodLogoUrl { get; set; } = "";
    public string ByodBackgroundImgUrl { get; set; } = "";
    public string ByodColor { get; set; } = "";
    public string ByodTextColor { get; set; } = "";
    public string ByodGoodByeMessage { get; set; } = "";
    public string AccessKey { get; set; } = "";

    /// <summary>
    /// [Ignore] keeps this property and IsAutoStartEnabled out of the table, so a profile read back
    /// from the database has both set to false.
    /// </summary>
    [Ignore]
    public bool IsAutoFullScreenEnabled { get; set; }
    
    [Ignore]
    public bool IsAutoStartEnabled
    {
        get => _isAutoStartEnabled;
        set => SetProperty(ref _isAutoStartEnabled, value);
    }

    private bool _isAutoStartEnabled;

    public static ConfigurationProfile New(string name)
    {
        return new ConfigurationProfile { Name = name };
    }

    /// <summary>
    /// Any value other than BackupServer gives the main server's parameters. Throws ArgumentException
    /// when that server's host is empty or its port is 0.
    /// </summary>
    public ServerParameters GetServerParameters(ServerType serverType)
    {
        // IsBackupServerEnabled is not consulted here, so a backup request is answered from the
        // backup fields even when that flag is false.
        if (serverType == ServerType.BackupServer)
        {
            return new ServerParameters(IsTlsEnabledOnBackupServer, BackupServerHost, BackupServerPort,
                BackupServerTimeout, BackupServerLoginTimeout);
        }

        return new ServerParameters(IsTlsEnabledOnMainServer, MainServerHost, MainServerPort, MainServerTimeout,
            MainServerLoginTimeout);
    }

    /// <summary>
    /// The initialiser below runs every setter, so the host and username are trimmed again and the
    /// notifying setters fire on the new object only. Id is copied as well, so updating the clone
    /// writes to the same row as this profile.
    /// </summary>
    public object Clone()
    {
        var clone = new ConfigurationProfile
        {
            Id = Id,
            Name = Name,
            MainServerHost = MainServerHost,
            MainServerPort = MainServerPort,
            MainServerTimeout = MainServerTimeout,
            MainServerLoginTimeout = MainServerLoginTimeout,
            IsTlsEnabledOnMainServer = IsTlsEnabledOnMainServer,
            IsBackupServerEnabled = IsBackupServerEnabled,
            BackupServerHost = BackupServerHost,
            BackupServerPort = BackupServerPort,
            BackupServerTimeout = BackupServerTimeout,
            BackupServerLoginTimeout = BackupServerLoginTimeout,
            IsTlsEnabledOnBackupServer = IsTlsEnabledOnBackupServer,
            IsCertificateValidationEnabled = IsCertificateValidationEnabled,
            DeviceName = DeviceName,
            DeviceUsername = DeviceUsername,
            DevicePassword = DevicePassword,
            IsHttpBasicAuthenticationEnabled = IsHttpBasicAuthenticationEnabled,
            HttpBasicAuthenticationUsername = HttpBasicAuthenticationUsername,
            HttpBasicAuthenticationPassword = HttpBasicAuthenticationPassword,
            ByodLogoUrl = ByodLogoUrl,
            ByodBackgroundImgUrl = ByodBackgroundImgUrl,
            ByodColor = ByodColor,
            ByodTextColor = ByodTextColor,
            ByodGoodByeMessage = ByodGoodByeMessage,
            AccessKey = AccessKey,
            HasCustomByodLogo = HasCustomByodLogo,
            HasCustomByodBackgroundImg = HasCustomByodBackgroundImg,
            IsAutoFullScreenEnabled = IsAutoFullScreenEnabled,
            IsAutoStartEnabled = IsAutoStartEnabled
        };
        
        // Arrays are copied element by element, so edits to the clone's images leave this
        // profile's images untouched. An empty source gives a new empty array.
        if (ByodLogo.Length > 0)
        {
            clone.ByodLogo = new byte[ByodLogo.Length];
            Array.Copy(ByodLogo, clone.ByodLogo, ByodLogo.Length);
        }
        else
        {
            clone.ByodLogo = [];
        }
        
        if (ByodBackgroundImg.Length > 0)
        {
            clone.ByodBackgroundImg = new byte[ByodBackgroundImg.Length];
            Array.Copy(ByodBackgroundImg, clone.ByodBackgroundImg, ByodBackgroundImg.Length);
        }
        else
        {
            clone.ByodBackgroundImg = [];
        }

        return clone;
    }
}
