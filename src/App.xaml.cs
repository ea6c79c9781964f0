using System.Windows;

namespace AllaVio
{
    public partial class App : Application
    {
    }
}
