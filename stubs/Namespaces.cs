// Stand-in for plugin namespaces the game imports and never uses: one marker type each, so that `using` finds them.
namespace HedgehogTeam.EasyTouch { internal static class Marker { } }
namespace PaperPlaneTools { internal static class Marker { } }
namespace TK { internal static class Marker { } }
namespace Stateable { internal static class Marker { } }
namespace NCMB { internal static class Marker { } }
namespace UnityEngine.SocialPlatforms { internal static class Marker { } }
