using System.Windows;

namespace MelvoVan
{
    public partial class App : Application
    {
    }
}
