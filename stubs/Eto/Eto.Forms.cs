// Stand-in for the Eto.Forms namespace of Eto's API, written for this project; it is not their code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Eto.Drawing;

[assembly: InternalsVisibleTo("RhinoCommon")]

namespace Eto.Forms
{
    /// <summary>Stand-in only: dialogs and menus ask on the host's command line through this.</summary>
    internal static class CommandLine
    {
        /// <summary>Prints the text, whose last line is the prompt, and reads the answer: "" for Enter, null for Esc.</summary>
        internal static Func<string, string> Ask = text => null;

        /// <summary>
        /// Asks until the answer names one of the items (in full or by a start no other shares);
        /// Enter gives <paramref name="enter"/>, Esc null.
        /// </summary>
        internal static T Choose<T>(string text, IList<T> items, Func<T, string> label, T enter) where T : class
        {
            var prompt = "Choose ( " + string.Join("  ", items.Select(i => "[" + label(i) + "]")) + " )";
            var ask = text + prompt;
            while (true)
            {
                var answer = Ask(ask);
                if (answer == null) return null;
                if (answer.Length == 0) return enter;
                var found = items.Where(i => string.Equals(label(i), answer, StringComparison.OrdinalIgnoreCase)).ToList();
                if (found.Count == 0) found = items.Where(i => label(i).StartsWith(answer, StringComparison.OrdinalIgnoreCase)).ToList();
                if (found.Count == 1) return found[0];
                ask = $"\"{answer}\" is not one of the choices.\n" + prompt;
            }
        }
    }

    public abstract partial class Widget
    {
    }

    public abstract partial class Container : Control
    {
    }

    public partial class MenuItemCollection : Collection<MenuItem>
    {
    }

    public partial class Button : TextControl
    {
        public Button() { }
        public event EventHandler<EventArgs> Click;
        internal void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
    }

    public partial class ButtonMenuItem : MenuItem
    {
        public ButtonMenuItem() { }
    }

    /// <summary>Prints its items and reads one; Enter or Esc picks none.</summary>
    public partial class ContextMenu : Widget
    {
        public ContextMenu() { }
        public MenuItemCollection Items { get; } = new MenuItemCollection();
        public void Show() => CommandLine.Choose("", Items, i => i.Text, null)?.PerformClick();
    }

    public abstract partial class Control : Widget
    {
        public int Width { get; set; }
    }

    public partial class Dialog : Window
    {
        public Button AbortButton { get; set; }
        public Button DefaultButton { get; set; }
        public Collection<Button> NegativeButtons { get; } = new Collection<Button>();
        public Collection<Button> PositiveButtons { get; } = new Collection<Button>();
    }

    /// <summary>
    /// Prints its title, its text and its buttons and reads the chosen button's text (Enter: the
    /// default button, Esc: the abort button), then clicks it; the result is what Close was given.
    /// </summary>
    public partial class Dialog<T> : Dialog
    {
        T _result;
        public Dialog() { }
        public void Close(T result) => _result = result;

        public T ShowModal(Control owner)
        {
            _result = default;
            var text = Title + "\n" + ((Content as TextControl)?.Text is string s ? s + "\n" : "");
            var buttons = PositiveButtons.Concat(NegativeButtons).ToList();
            (CommandLine.Choose(text, buttons, b => b.Text, DefaultButton) ?? AbortButton)?.PerformClick();
            return _result;
        }
    }

    public partial class Label : TextControl
    {
        public Label() { }
        public WrapMode Wrap { get; set; }
    }

    public abstract partial class MenuItem : Widget
    {
        public string Text { get; set; }
        public event EventHandler<EventArgs> Click;
        internal void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
    }

    public abstract partial class Panel : Container
    {
        public Control Content { get; set; }
        public Padding Padding { get; set; }
    }

    public abstract partial class TextControl : Control
    {
        public string Text { get; set; }
    }

    public abstract partial class Window : Panel
    {
        public bool Resizable { get; set; }
        public string Title { get; set; }
    }

    public enum WrapMode
    {
        Word = 1,
    }

    [Flags]
    public enum Keys
    {
        None = 0,
        Shift = 0x10000,
        Alt = 0x20000,
        Control = 0x40000,
    }

    /// <summary>The modifier keys held: those of the mouse line being carried out.</summary>
    public static class Keyboard
    {
        public static Keys Modifiers { get; internal set; }
    }
}
