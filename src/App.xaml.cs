using System.Windows;

namespace S3Explorer;

public partial class App : Application
{
}
