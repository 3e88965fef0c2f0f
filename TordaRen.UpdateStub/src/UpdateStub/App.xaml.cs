using System.Windows;

namespace TordaRen.UpdateStub;

public partial class App : Application;
