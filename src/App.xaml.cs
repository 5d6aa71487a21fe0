using System.Windows;

namespace AskaFriend;

public partial class App : Application
{
}
