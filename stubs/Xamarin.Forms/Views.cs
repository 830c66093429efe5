// Stand-in for Xamarin.Forms: views, layouts and the types they use, written from CountStockMobile's callers.
// The public methods named "platform" are what a platform renderer calls when a user acts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public class View : VisualElement { }

    public class Layout<T> : View where T : View
    {
        public Layout()
        {
            Children = new ElementList<T>(this);
        }

        public ElementList<T> Children { get; }

        internal override IEnumerable<Element> LogicalChildren => Children;
    }

    public class StackLayout : Layout<View> { }

    public class Grid : Layout<View> { }

    public class ScrollView : View
    {
        View content;

        public View Content
        {
            get => content;
            set { content = value; value.Parent = this; }
        }

        internal override IEnumerable<Element> LogicalChildren => new[] { content };
    }

    public class Label : View
    {
        public string Text { get; set; }
    }

    public class Button : View
    {
        public string Text { get; set; }
        public ICommand Command { get; set; }

        public event EventHandler Clicked;

        // Platform: a tap on the button.
        public void SendClicked()
        {
            if (!IsEnabled)
                return;
            Clicked?.Invoke(this, EventArgs.Empty);
            Command?.Execute(null);
        }
    }

    public class Entry : View
    {
        public string Text { get; set; }
        public string Placeholder { get; set; }

        public event EventHandler Completed;

        // Platform: the Done key.
        public void SendCompleted() => Completed?.Invoke(this, EventArgs.Empty);
    }

    public class Image : View
    {
        public ImageSource Source { get; set; }
    }

    public class ImageSource
    {
        public string File { get; set; }

        /// <summary>
        /// Always makes a file source, unlike Xamarin.Forms, where a string that parses as an
        /// absolute non-file URI becomes a URI image source.
        /// </summary>
        public static implicit operator ImageSource(string file) => new ImageSource { File = file };

        public override string ToString() => File;
    }

    public class ListView : View
    {
        public IEnumerable ItemsSource { get; set; }
        public object SelectedItem { get; set; }

        public event EventHandler<ItemTappedEventArgs> ItemTapped;

        // Platform: a tap on a row.
        public void NotifyRowTapped(int index)
        {
            SelectedItem = ItemsSource.Cast<object>().ElementAt(index);
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(SelectedItem));
        }
    }

    public class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object item)
        {
            Item = item;
        }

        public object Item { get; }
    }

    public class Picker : View
    {
        IList itemsSource;
        int selectedIndex = -1;

        public string Title { get; set; }

        public IList ItemsSource
        {
            get => itemsSource;
            set { itemsSource = value; selectedIndex = -1; }
        }

        // Platform: the user picks an item.
        public int SelectedIndex
        {
            get => selectedIndex;
            // Raises SelectedIndexChanged on every set, even to the same value, and accepts any
            // index. Xamarin.Forms clamps the index to the items and raises the event only when
            // the value changes.
            set { selectedIndex = value; SelectedIndexChanged?.Invoke(this, EventArgs.Empty); }
        }

        public object SelectedItem => selectedIndex < 0 ? null : itemsSource[selectedIndex];

        public event EventHandler SelectedIndexChanged;
    }

    public struct Color
    {
        readonly string name;

        Color(string name)
        {
            this.name = name;
        }

        public static readonly Color White = new Color("White");
        public static readonly Color Red = new Color("Red");

        /// <summary>
        /// Gives the colour's name, unlike Xamarin.Forms, whose Color.ToString lists the colour's
        /// alpha, RGB and HSL values.
        /// </summary>
        public override string ToString() => name;
    }

    public sealed class Command : ICommand
    {
        readonly Action execute;

        public Command(Action execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => execute();
    }
}
