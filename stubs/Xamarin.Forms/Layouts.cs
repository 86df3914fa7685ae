// Stand-in for Xamarin.Forms: layouts and templates (children, attached layout properties, ControlTemplate,
// ContentPresenter, DataTemplate). No layout arithmetic: the attached values are kept for whoever reads them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    // The children an element owns: adding sets their Parent, removing clears it.
    internal sealed class LogicalChildCollection : Collection<Element>
    {
        readonly Element _owner;

        public LogicalChildCollection(Element owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, Element item)
        {
            base.InsertItem(index, item);
            _owner.AddLogicalChild(item);
        }

        protected override void RemoveItem(int index)
        {
            Element item = this[index];
            base.RemoveItem(index);
            _owner.RemoveLogicalChild(item);
        }

        protected override void SetItem(int index, Element item)
        {
            Element old = this[index];
            base.SetItem(index, item);
            _owner.RemoveLogicalChild(old);
            _owner.AddLogicalChild(item);
        }

        protected override void ClearItems()
        {
            var old = new List<Element>(this);
            base.ClearItems();
            foreach (Element item in old)
                _owner.RemoveLogicalChild(item);
        }

        public void Move(Element item, int newIndex)
        {
            int index = Items.IndexOf(item);
            if (index < 0 || index == newIndex)
                return;
            Items.RemoveAt(index);
            Items.Insert(newIndex, item);
        }

        public void ReplaceAll(Element item)
        {
            if (Count == 1 && this[0] == item)
                return;
            Clear();
            if (item != null)
                Add(item);
        }
    }

    /// <summary>
    /// In this stub, children are only stored and are never measured or arranged. A Xamarin.Forms
    /// Layout sizes and places its children on each layout pass.
    /// </summary>
    public abstract class Layout : View
    {
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Layout), default(Thickness));

        internal readonly LogicalChildCollection InternalChildren;

        protected Layout()
        {
            InternalChildren = new LogicalChildCollection(this);
        }

        public IReadOnlyList<Element> Children => InternalChildren;

        public Thickness Padding
        {
            get => (Thickness)GetValue(PaddingProperty);
            set => SetValue(PaddingProperty, value);
        }

        internal override IReadOnlyList<Element> LogicalChildrenInternal => InternalChildren;

        // Children are drawn in order: lowering puts a child first (under the others), raising puts it last.
        public void LowerChild(View view)
        {
            // Here a move only changes the order of the list. Xamarin.Forms also raises the
            // layout's ChildrenReordered event after LowerChild or RaiseChild moves a child.
            InternalChildren.Move(view, 0);
        }

        public void RaiseChild(View view)
        {
            InternalChildren.Move(view, InternalChildren.Count - 1);
        }
    }

    // Layout<T>.Children as a typed list over the layout's children.
    internal class LayoutChildren<T> : IList<T> where T : View
    {
        protected readonly Layout Owner;

        public LayoutChildren(Layout owner)
        {
            Owner = owner;
        }

        public T this[int index]
        {
            get => (T)Owner.InternalChildren[index];
            set => Owner.InternalChildren[index] = value;
        }

        public int Count => Owner.InternalChildren.Count;
        public bool IsReadOnly => false;
        public void Add(T item) => Owner.InternalChildren.Add(item);
        public void Clear() => Owner.InternalChildren.Clear();
        public bool Contains(T item) => Owner.InternalChildren.Contains(item);
        public void CopyTo(T[] array, int arrayIndex) { foreach (T item in this) array[arrayIndex++] = item; }
        public int IndexOf(T item) => Owner.InternalChildren.IndexOf(item);
        public void Insert(int index, T item) => Owner.InternalChildren.Insert(index, item);
        public bool Remove(T item) => Owner.InternalChildren.Remove(item);
        public void RemoveAt(int index) => Owner.InternalChildren.RemoveAt(index);

        public IEnumerator<T> GetEnumerator()
        {
            foreach (Element element in new List<Element>(Owner.InternalChildren))
                yield return (T)element;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [ContentProperty(nameof(Children))]
    public abstract class Layout<T> : Layout where T : View
    {
        protected Layout()
        {
            Children = new LayoutChildren<T>(this);
        }

        public new IList<T> Children { get; }
    }

    public class AbsoluteLayout : Layout<View>
    {
        public static readonly BindableProperty LayoutBoundsProperty = BindableProperty.CreateAttached("LayoutBounds", typeof(Rectangle), typeof(AbsoluteLayout), new Rectangle(0, 0, -1, -1));
        public static readonly BindableProperty LayoutFlagsProperty = BindableProperty.CreateAttached("LayoutFlags", typeof(AbsoluteLayoutFlags), typeof(AbsoluteLayout), AbsoluteLayoutFlags.None);

        public AbsoluteLayout()
        {
            Children = new AbsoluteChildren(this);
        }

        public new IAbsoluteList<View> Children { get; }

        public static void SetLayoutBounds(BindableObject bindable, Rectangle bounds)
        {
            bindable.SetValue(LayoutBoundsProperty, bounds);
        }

        public static void SetLayoutFlags(BindableObject bindable, AbsoluteLayoutFlags flags)
        {
            bindable.SetValue(LayoutFlagsProperty, flags);
        }

        public interface IAbsoluteList<T> : IList<T> where T : View
        {
            void Add(View view, Rectangle bounds, AbsoluteLayoutFlags flags = AbsoluteLayoutFlags.None);
        }

        sealed class AbsoluteChildren : LayoutChildren<View>, IAbsoluteList<View>
        {
            public AbsoluteChildren(Layout owner) : base(owner)
            {
            }

            public void Add(View view, Rectangle bounds, AbsoluteLayoutFlags flags = AbsoluteLayoutFlags.None)
            {
                SetLayoutBounds(view, bounds);
                SetLayoutFlags(view, flags);
                Add(view);
            }
        }
    }

    public class Grid : Layout<View>
    {
        public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0,
            validateValue: (bindable, value) => (int)value >= 0);
        public static readonly BindableProperty RowSpanProperty = BindableProperty.CreateAttached("RowSpan", typeof(int), typeof(Grid), 1,
            validateValue: (bindable, value) => (int)value >= 1);
        public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0,
            validateValue: (bindable, value) => (int)value >= 0);
        public static readonly BindableProperty ColumnSpanProperty = BindableProperty.CreateAttached("ColumnSpan", typeof(int), typeof(Grid), 1,
            validateValue: (bindable, value) => (int)value >= 1);
        public static readonly BindableProperty RowSpacingProperty = BindableProperty.Create(nameof(RowSpacing), typeof(double), typeof(Grid), 6d);
        public static readonly BindableProperty ColumnSpacingProperty = BindableProperty.Create(nameof(ColumnSpacing), typeof(double), typeof(Grid), 6d);

        public Grid()
        {
            Children = new GridChildren(this);
        }

        public new IGridList<View> Children { get; }
        public RowDefinitionCollection RowDefinitions { get; } = new RowDefinitionCollection();
        public ColumnDefinitionCollection ColumnDefinitions { get; } = new ColumnDefinitionCollection();

        public double RowSpacing
        {
            get => (double)GetValue(RowSpacingProperty);
            set => SetValue(RowSpacingProperty, value);
        }

        public double ColumnSpacing
        {
            get => (double)GetValue(ColumnSpacingProperty);
            set => SetValue(ColumnSpacingProperty, value);
        }

        public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
        public static void SetRowSpan(BindableObject bindable, int value) => bindable.SetValue(RowSpanProperty, value);
        public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);
        public static void SetColumnSpan(BindableObject bindable, int value) => bindable.SetValue(ColumnSpanProperty, value);

        public interface IGridList<T> : IList<T> where T : View
        {
            void Add(View view, int left, int top);
        }

        sealed class GridChildren : LayoutChildren<View>, IGridList<View>
        {
            public GridChildren(Layout owner) : base(owner)
            {
            }

            /// <summary>
            /// This stub sets only Row and Column. Xamarin.Forms also sets RowSpan and ColumnSpan
            /// to one, and it throws ArgumentOutOfRangeException when left or top is negative.
            /// </summary>
            public void Add(View view, int left, int top)
            {
                SetRow(view, top);
                SetColumn(view, left);
                Add(view);
            }
        }
    }

    /// <summary>
    /// This stub is a plain collection that raises no events. The Xamarin.Forms definition
    /// collections raise ItemSizeChanged when a row height or column width changes, so the grid
    /// lays out again.
    /// </summary>
    public class DefinitionCollection<T> : Collection<T> where T : BindableObject
    {
    }

    public sealed class RowDefinitionCollection : DefinitionCollection<RowDefinition>
    {
    }

    public sealed class ColumnDefinitionCollection : DefinitionCollection<ColumnDefinition>
    {
    }

    public sealed class RowDefinition : BindableObject
    {
        public static readonly BindableProperty HeightProperty = BindableProperty.Create(nameof(Height), typeof(GridLength), typeof(RowDefinition), GridLength.Star);

        public GridLength Height
        {
            get => (GridLength)GetValue(HeightProperty);
            set => SetValue(HeightProperty, value);
        }
    }

    public sealed class ColumnDefinition : BindableObject
    {
        public static readonly BindableProperty WidthProperty = BindableProperty.Create(nameof(Width), typeof(GridLength), typeof(ColumnDefinition), GridLength.Star);

        public GridLength Width
        {
            get => (GridLength)GetValue(WidthProperty);
            set => SetValue(WidthProperty, value);
        }
    }

    public class StackLayout : Layout<View>
    {
        public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(StackOrientation), typeof(StackLayout), StackOrientation.Vertical);
        public static readonly BindableProperty SpacingProperty = BindableProperty.Create(nameof(Spacing), typeof(double), typeof(StackLayout), 6d);

        public StackOrientation Orientation
        {
            get => (StackOrientation)GetValue(OrientationProperty);
            set => SetValue(OrientationProperty, value);
        }

        public double Spacing
        {
            get => (double)GetValue(SpacingProperty);
            set => SetValue(SpacingProperty, value);
        }
    }

    [ContentProperty(nameof(Content))]
    public class ScrollView : Layout
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ScrollView), null,
            propertyChanged: (bindable, oldValue, newValue) => ((ScrollView)bindable).InternalChildren.ReplaceAll((View)newValue));
        public static readonly BindableProperty VerticalScrollBarVisibilityProperty = BindableProperty.Create(nameof(VerticalScrollBarVisibility),
            typeof(ScrollBarVisibility), typeof(ScrollView), ScrollBarVisibility.Default);

        public View Content
        {
            get => (View)GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        public ScrollBarVisibility VerticalScrollBarVisibility
        {
            get => (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty);
            set => SetValue(VerticalScrollBarVisibilityProperty, value);
        }
    }

    // Shared by TemplatedView and TemplatedPage: the template root (or, without a template, the content) is the only child.
    internal static class TemplateUtilities
    {
        public static void ShowContentOrTemplate(Element owner, LogicalChildCollection children, ControlTemplate template, View content)
        {
            if (template == null)
            {
                children.ReplaceAll(content);
                return;
            }
            var root = template.CreateContent() as Element;
            if (root == null)
                throw new InvalidOperationException("ControlTemplate must return a type derived from View.");
            root.TemplatedParentOfRoot = owner;
            children.ReplaceAll(root);
        }

        public static Element FindTemplatedParent(Element element)
        {
            for (; element != null; element = element.Parent)
            {
                if (element.TemplatedParentOfRoot != null)
                    return element.TemplatedParentOfRoot;
            }
            return null;
        }
    }

    public class TemplatedView : Layout
    {
        public static readonly BindableProperty ControlTemplateProperty = BindableProperty.Create(nameof(ControlTemplate), typeof(ControlTemplate), typeof(TemplatedView), null,
            propertyChanged: (bindable, oldValue, newValue) => ((TemplatedView)bindable).ShowContentOrTemplate());

        public ControlTemplate ControlTemplate
        {
            get => (ControlTemplate)GetValue(ControlTemplateProperty);
            set => SetValue(ControlTemplateProperty, value);
        }

        internal virtual View TemplatedContent => null;

        internal void ShowContentOrTemplate()
        {
            TemplateUtilities.ShowContentOrTemplate(this, InternalChildren, ControlTemplate, TemplatedContent);
        }
    }

    [ContentProperty(nameof(Content))]
    public class ContentView : TemplatedView
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentView), null,
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                var view = (ContentView)bindable;
                if (view.ControlTemplate == null)
                    view.ShowContentOrTemplate();
            });

        public View Content
        {
            get => (View)GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        internal override View TemplatedContent => Content;
    }

    public class Frame : ContentView
    {
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(Frame), Color.Default);
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(float), typeof(Frame), -1f);
        public static readonly BindableProperty HasShadowProperty = BindableProperty.Create(nameof(HasShadow), typeof(bool), typeof(Frame), true);

        public Color BorderColor
        {
            get => (Color)GetValue(BorderColorProperty);
            set => SetValue(BorderColorProperty, value);
        }

        public float CornerRadius
        {
            get => (float)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public bool HasShadow
        {
            get => (bool)GetValue(HasShadowProperty);
            set => SetValue(HasShadowProperty, value);
        }
    }

    // Inside a ControlTemplate: shows the Content of the templated view or page (bound with a TemplateBinding).
    public class ContentPresenter : Layout
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentPresenter), null,
            propertyChanged: (bindable, oldValue, newValue) => ((ContentPresenter)bindable).OnContentChanged((View)oldValue, (View)newValue));

        public ContentPresenter()
        {
            SetBinding(ContentProperty, new TemplateBinding("Content"));
        }

        public View Content
        {
            get => (View)GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        void OnContentChanged(View oldView, View newView)
        {
            if (oldView != null)
            {
                InternalChildren.Remove(oldView);
                oldView.ParentOverride = null;
            }
            if (newView != null)
            {
                if (newView.RealParent is TemplatedView templatedView)
                    templatedView.InternalChildren.Remove(newView);
                else if (newView.RealParent is TemplatedPage templatedPage)
                    templatedPage.InternalChildren.Remove(newView);
                InternalChildren.Add(newView);
                newView.ParentOverride = TemplateUtilities.FindTemplatedParent(this);
            }
        }
    }

    public abstract class ElementTemplate : IDataTemplate
    {
        Func<object> _loadTemplate;

        internal ElementTemplate()
        {
        }

        internal ElementTemplate(Func<object> loadTemplate)
        {
            _loadTemplate = loadTemplate ?? throw new ArgumentNullException(nameof(loadTemplate));
        }

        Func<object> IDataTemplate.LoadTemplate
        {
            get => _loadTemplate;
            set => _loadTemplate = value;
        }

        public object CreateContent()
        {
            if (_loadTemplate == null)
                throw new InvalidOperationException("LoadTemplate should not be null");
            return _loadTemplate();
        }
    }

    public class DataTemplate : ElementTemplate
    {
        public DataTemplate()
        {
        }

        public DataTemplate(Func<object> loadTemplate) : base(loadTemplate)
        {
        }
    }

    public class ControlTemplate : ElementTemplate
    {
        public ControlTemplate()
        {
        }

        public ControlTemplate(Func<object> createTemplate) : base(createTemplate)
        {
        }
    }
}
