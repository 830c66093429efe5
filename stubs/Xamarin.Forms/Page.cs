// Stand-in for Xamarin.Forms: elements and pages, written from CountStockMobile's callers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public class Element
    {
        internal readonly Dictionary<string, object> Names = new Dictionary<string, object>();

        public Element Parent { get; set; }

        public string StyleId { get; set; }

        internal virtual IEnumerable<Element> LogicalChildren => Enumerable.Empty<Element>();

        public IEnumerable<Element> Descendants() => LogicalChildren.Where(c => c != null).SelectMany(c => new[] { c }.Concat(c.Descendants()));
    }

    public class ElementList<T> : Collection<T> where T : Element
    {
        readonly Element owner;

        public ElementList(Element owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Left and top are ignored here; in Xamarin.Forms, Grid's Children.Add with these
        /// arguments also sets the view's column and row.
        /// </summary>
        public void Add(T view, int left, int top) => Add(view);

        protected override void InsertItem(int index, T item)
        {
            item.Parent = owner;
            base.InsertItem(index, item);
        }
    }

    public class VisualElement : Element
    {
        public bool IsEnabled { get; set; } = true;
        public Color BackgroundColor { get; set; }
        public double WidthRequest { get; set; } = -1;
        public double HeightRequest { get; set; } = -1;
        public double Width { get; set; } = -1;
        public double Height { get; set; } = -1;
        public int TabIndex { get; set; }

        public event EventHandler<FocusEventArgs> Unfocused;

        // As on the device, only the main thread may focus a view.
        public bool Focus()
        {
            Application app = Application.Current;
            app.OnMainThreadOnly("focus a view");
            VisualElement old = app.Focused;
            app.Focused = this;
            if (old != null && old != this)
                old.Unfocused?.Invoke(old, new FocusEventArgs());
            return true;
        }
    }

    public class FocusEventArgs : EventArgs { }

    public class Page : VisualElement
    {
        public string Title { get; set; }

        public INavigation Navigation
        {
            get
            {
                Element e = Parent;
                while (e != null && !(e is NavigationPage))
                    e = e.Parent;
                return new NavigationProxy((NavigationPage)e);
            }
        }

        internal virtual Page Visible => this;

        /// <summary>
        /// Returns a completed Task at once; in Xamarin.Forms the Task completes only when the user
        /// dismisses the alert.
        /// </summary>
        public Task DisplayAlert(string title, string message, string cancel)
        {
            DeviceScreen.Show("Alert " + title + ": " + message + " [" + cancel + "]");
            return Task.CompletedTask;
        }

        protected virtual void OnAppearing() { }

        protected virtual void OnDisappearing() { }

        internal void SendAppearing() => OnAppearing();

        internal void SendDisappearing() => OnDisappearing();
    }

    public class ContentPage : Page
    {
        View content;

        public View Content
        {
            get => content;
            // Setting null throws here, because the setter sets the Parent of the value;
            // Xamarin.Forms accepts null content.
            set { content = value; value.Parent = this; }
        }

        internal override IEnumerable<Element> LogicalChildren => new[] { content };
    }

    public class NavigationPage : Page
    {
        internal readonly Stack<Page> Stack = new Stack<Page>();

        public NavigationPage(Page root)
        {
            root.Parent = this;
            Stack.Push(root);
        }

        public Page RootPage => Stack.Last();

        public Page CurrentPage => Stack.Peek();

        internal override Page Visible => CurrentPage.Visible;
    }

    public class TabbedPage : Page
    {
        Page currentPage;

        public TabbedPage()
        {
            Children = new ElementList<Page>(this);
        }

        public ElementList<Page> Children { get; }

        // Platform: a tap on a tab sets it.
        public Page CurrentPage
        {
            get => currentPage ?? Children.FirstOrDefault();
            set => Application.Current.Switch(() => currentPage = value);
        }

        internal override Page Visible => CurrentPage?.Visible;
    }
}
