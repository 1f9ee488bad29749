// Stand-in for the Eto.Forms namespace of Eto's API, written for this project; it is not their code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Eto.Drawing;

namespace Eto.Forms
{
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
    }

    public partial class ButtonMenuItem : MenuItem
    {
        public ButtonMenuItem() { }
    }

    public partial class ContextMenu : Widget
    {
        public ContextMenu() { }
        public MenuItemCollection Items { get; }
        public void Show() => throw new NotImplementedException();
    }

    public abstract partial class Control : Widget
    {
        public int Width { get; set; }
    }

    public partial class Dialog : Window
    {
        public Button AbortButton { get; set; }
        public Button DefaultButton { get; set; }
        public Collection<Button> NegativeButtons { get; }
        public Collection<Button> PositiveButtons { get; }
    }

    public partial class Dialog<T> : Dialog
    {
        public Dialog() { }
        public void Close(T result) => throw new NotImplementedException();
        public T ShowModal(Control owner) => throw new NotImplementedException();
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
}
