using System.Windows;
using System.Windows.Threading;
using ReactiveUI;
using ReactiveUI.Primitives.Concurrency;
using ServiceLib.Manager;
using ServiceLib.ViewModels;
using v2rayN.Views;

namespace v2rayN;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Without a WPF platform package ReactiveUI's main thread scheduler is the task pool.
        RxSchedulers.MainThreadScheduler = new SynchronizationContextSequencer(new DispatcherSynchronizationContext(Dispatcher));

        MainWindowViewModel vm = new();
        AlleroHomeView view = new();
        // InvokeAsync runs ShowToast on the UI thread, whatever thread raises Notice.
        NoticeManager.Instance.Notice += message => Dispatcher.InvokeAsync(() => view.ShowToast(message));
        // MainWindow is read when the event fires, so Owner is the window created below, not the
        // null it is here.
        view.AdvancedRequested += () => new HostSettingsWindow { Owner = MainWindow }.Show();

        MainWindow = new Window { Title = "Вейра", Width = 420, Height = 760, Content = view };
        MainWindow.Show();
        view.Init(vm);
    }
}
