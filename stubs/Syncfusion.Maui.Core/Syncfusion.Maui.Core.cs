// Stand-in for the Syncfusion.Maui.Core package (paid licence, not used here): only the hosting
// call the program makes; the program uses no Syncfusion control.
using Microsoft.Maui.Hosting;

namespace Syncfusion.Maui.Core.Hosting
{
    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder ConfigureSyncfusionCore(this MauiAppBuilder builder) => builder;
    }
}
