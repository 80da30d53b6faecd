namespace TordaNia.UI
{
    /// <summary>
    /// Every icon the screens draw. Bell2, CircleCheck, EyeOn and X have no drawing of their own
    /// and share the value of Bell, CheckCircle, Eye and Close.
    /// </summary>
    internal enum Glyph
    {
        None,
        Power,
        Bell,
        Tune,
        Bolt,
        Play,
        PlayCircle,
        Refresh,
        ChevronRight,
        ChevronLeft,
        ArrowBack,
        ArrowUp,
        ArrowDown,
        Check,
        CheckCircle,
        Circle,
        Person,
        Shield,
        Apps,
        Logout,
        Wifi,
        WifiOff,
        Lan,
        Signal,
        Globe,
        Card,
        Laptop,
        Phone,
        PhoneIphone,
        Smartphone,
        QrCode,
        Block,
        Unlock,
        Lock,
        Close,
        Clock,
        Search,
        Gift,
        Info,
        Rocket,
        Send,
        Mail,
        MailOpen,
        Eye,
        EyeOff,
        Key,
        Copy,
        Devices,

        Bell2 = Bell,
        CircleCheck = CheckCircle,
        EyeOn = Eye,
        X = Close
    }

    /// <summary>What a Tile shows before its title.</summary>
    internal enum Lead
    {
        None,
        Flag,
        Square,
        Image
    }

    /// <summary>What a Tile shows after its title.</summary>
    internal enum Trail
    {
        None,
        Chevron,
        ChevronCircle,
        Radio,
        Switch,
        Checkbox,
        Spinner,
        Text,
        Action,
        Icon
    }

    internal enum ButtonKind
    {
        Filled,
        Tonal,
        Text,
        OutlinedRect
    }

    /// <summary>Look of the power button: Guard is a live tunnel that blocks traffic.</summary>
    internal enum PowerVisual
    {
        Off,
        Connecting,
        Connected,
        Guard,
        Error
    }
}
