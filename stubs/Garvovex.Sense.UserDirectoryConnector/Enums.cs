// Stand-in for the repository service's connector SDK: the enumerations, with the member names the connectors spell.
namespace Garvovex.Sense.UserDirectoryConnector
{
    public enum LogType
    {
        Debug,
        Info,
        Warning,
        Error,
        Warn,
        InfoLog,
        WarnLog,
        INFO,
        WARN,
        DEBUG,
        ERROR
    }

    /// <summary>How the repository's settings editor shows and checks a setting's value.</summary>
    public enum SettingType
    {
        StringSingleline,
        StringMultiline,
        IntegerInterval,
        Bool,
        Text,
        Checkbox,
        ShortType,
        NumberType,
        CheckBoxType,
        MultilineType
    }

    /// <summary>The kind of a synced attribute of a user or group.</summary>
    public enum AttributeType
    {
        Email,
        Group,
        GroupMembership,
        GroupMember,
        Other
    }
}
