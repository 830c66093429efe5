// Stand-in for Xamarin.Forms: the application, its navigation and the device's main thread, written from
// CountStockMobile's callers. The public methods named "platform" are what a platform renderer calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public class Application
    {
        internal readonly Stack<Page> ModalStack = new Stack<Page>();
        internal VisualElement Focused;
        readonly Thread mainThread = Thread.CurrentThread;

        // The thread that makes the app is its main thread: as on the device, what awaits there comes back to it.
        public Application()
        {
            Current = this;
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
        }

        public static Application Current { get; set; }

        public Page MainPage { get; set; }

        // The page on the device's screen.
        public Page VisiblePage => ModalStack.Count > 0 ? ModalStack.Peek() : MainPage?.Visible;

        // Platform: the app is shown.
        public void SendStart() => VisiblePage?.SendAppearing();

        // Platform: the back key.
        public void SendBackButtonPressed()
        {
            if (ModalStack.Count > 0)
                VisiblePage.Navigation.PopModalAsync();
            else
                VisiblePage?.Navigation.PopAsync();
        }

        // Makes a change to what is shown, in Xamarin's order: the page that goes disappears, then the page that comes appears.
        // As on the device, only the main thread may change it.
        internal Task Switch(Action change)
        {
            OnMainThreadOnly("change the page shown");
            Page old = VisiblePage;
            change();
            if (old != VisiblePage)
            {
                old?.SendDisappearing();
                VisiblePage?.SendAppearing();
            }
            // The change is already made when this returns; in Xamarin.Forms the navigation task
            // can finish later, after the page animation.
            return Task.CompletedTask;
        }

        internal void OnMainThreadOnly(string what)
        {
            if (Thread.CurrentThread != mainThread)
                throw new InvalidOperationException("Only the main thread can " + what);
        }
    }

    public interface INavigation
    {
        Task PushAsync(Page page);
        Task PopAsync();
        Task PushModalAsync(Page page);
        Task PopModalAsync();
    }

    class NavigationProxy : INavigation
    {
        readonly NavigationPage owner;

        public NavigationProxy(NavigationPage owner)
        {
            this.owner = owner;
        }

        static Application App => Application.Current;

        public Task PushAsync(Page page) => App.Switch(() => { page.Parent = owner; owner.Stack.Push(page); });

        public Task PopAsync() => App.Switch(() => { if (owner.Stack.Count > 1) owner.Stack.Pop(); });

        public Task PushModalAsync(Page page) => App.Switch(() => App.ModalStack.Push(page));

        public Task PopModalAsync() => App.Switch(() => App.ModalStack.Pop());
    }

    public static class Device
    {
        static readonly BlockingCollection<Action> mainThread = new BlockingCollection<Action>();

        public static void BeginInvokeOnMainThread(Action action) => mainThread.Add(action);

        // Platform: the main thread runs the next queued action; false when none came within the timeout.
        public static bool RunMainThread(int millisecondsTimeout)
        {
            if (!mainThread.TryTake(out Action action, millisecondsTimeout))
                return false;
            action();
            return true;
        }
    }

    class MainThreadContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => Device.BeginInvokeOnMainThread(() => d(state));
    }

    // Platform: what the device's screen shows over the pages: alerts, toasts, the browser.
    public static class DeviceScreen
    {
        public static event Action<string> Shown;

        public static void Show(string text) => Shown?.Invoke(text);
    }
}
