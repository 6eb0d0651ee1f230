using System.Windows;

namespace Teltetia.QuickDataViewer {
    public partial class App : Application {
    }
}
