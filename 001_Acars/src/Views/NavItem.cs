/*
 * Holds one navigation entry's display name, icon and content together with the scroll-bar and
 * margin settings its host should apply. Every setter goes through Prism's BindableBase
 * SetProperty, so bound views are notified whenever a value actually changes.
 */
using System.Windows;
using System.Windows.Controls;
using Prism.Mvvm;

namespace Acars.Views;

public class NavItem : BindableBase
{
    private string _name;

    private string _icon;

    private object _content;

    private ScrollBarVisibility _horizontalScrollBarVisibilityRequirement;

    private ScrollBarVisibility _verticalScrollBarVisibilityRequirement;

    /// <summary>
    /// Each new item starts with a uniform margin of 16 on all four sides until MarginRequirement
    /// is set.
    /// </summary>
    private Thickness _marginRequirement = new Thickness(16.0);

    public string Name
    {
        get
        {
            return _name;
        }
        set
        {
            SetProperty(ref _name, value, "Name");
        }
    }

    public string Icon
    {
        get
        {
            return _icon;
        }
        set
        {
            SetProperty(ref _icon, value, "Icon");
        }
    }

    public object Content
    {
        get
        {
            return _content;
        }
        set
        {
            SetProperty(ref _content, value, "Content");
        }
    }

    public ScrollBarVisibility HorizontalScrollBarVisibilityRequirement
    {
        get
        {
            return _horizontalScrollBarVisibilityRequirement;
        }
        set
        {
            SetProperty(ref _horizontalScrollBarVisibilityRequirement, value, "HorizontalScrollBarVisibilityRequirement");
        }
    }

    public ScrollBarVisibility VerticalScrollBarVisibilityRequirement
    {
        get
        {
            return _verticalScrollBarVisibilityRequirement;
        }
        set
        {
            SetProperty(ref _verticalScrollBarVisibilityRequirement, value, "VerticalScrollBarVisibilityRequirement");
        }
    }

    public Thickness MarginRequirement
    {
        get
        {
            return _marginRequirement;
        }
        set
        {
            SetProperty(ref _marginRequirement, value, "MarginRequirement");
        }
    }

    /// <summary>
    /// Name and icon are written straight to their fields, so no change notification is raised for
    /// them. Content and vertical scrolling go through their setters. Horizontal scrolling keeps
    /// the enum default, ScrollBarVisibility.Disabled, while vertical scrolling becomes Auto.
    /// </summary>
    public NavItem(string name, string icon, object content)
    {
        _name = name;
        _icon = icon;
        Content = content;
        VerticalScrollBarVisibilityRequirement = ScrollBarVisibility.Auto;
    }
}
