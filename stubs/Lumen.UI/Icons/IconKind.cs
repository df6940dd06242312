// Stand-in for Lumen.UI's icon names: the ones BelvaDor uses.
namespace Lumen.UI.Icons;

public enum IconKind
{
    None,
    Home,
    Monitor,
    Server,
    Connector,
    Settings,
    Click,
    Palette,
    CheckCircle,
    Network,
    Broadcast,
    Mouse,
    Keyboard,
    Maximize,
    MoreHorizontal,
    Power,
    Info,
    Lock,
}
