using System.Windows;

namespace SeldaLix.VoipReadinessTest
{
    public partial class App : Application
    {
    }
}
