// Stand-in for Xamarin.Forms: pages, navigation (stack and modal) and Application. Appearing/Disappearing are raised
// as Xamarin.Forms raises them: when a page is shown or hidden by MainPage, push/pop, modal push/pop or CurrentPage.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;
using Xamarin.Forms.PlatformConfiguration;

namespace Xamarin.Forms
{
    public class Page : VisualElement
    {
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Page), default(Thickness));

        internal readonly LogicalChildCollection InternalChildren;
        readonly Dictionary<Type, object> _platformConfigurations = new Dictionary<Type, object>();
        bool _hasAppeared;

        public Page()
        {
            InternalChildren = new LogicalChildCollection(this);
        }

        public Thickness Padding
        {
            get => (Thickness)GetValue(PaddingProperty);
            set => SetValue(PaddingProperty, value);
        }

        public event EventHandler Appearing;
        public event EventHandler Disappearing;

        internal override IReadOnlyList<Element> LogicalChildrenInternal => InternalChildren;

        // The child page shown with this one (NavigationPage, MultiPage, MasterDetailPage).
        internal virtual Page ShownChildPage => null;

        internal bool HasAppeared => _hasAppeared;

        // The platform answers it: see FormsHost.Alerts.
        public Task DisplayAlert(string title, string message, string cancel)
        {
            var alert = new AlertArguments(title, message, null, cancel);
            FormsHost.RequestAlert(alert);
            return alert.Result.Task;
        }

        public IPlatformElementConfiguration<T, Page> On<T>() where T : IConfigPlatform
        {
            if (!_platformConfigurations.TryGetValue(typeof(T), out object configuration))
            {
                configuration = new PlatformElementConfiguration<T, Page>(this);
                _platformConfigurations.Add(typeof(T), configuration);
            }
            return (IPlatformElementConfiguration<T, Page>)configuration;
        }

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }

        protected virtual bool OnBackButtonPressed()
        {
            // A modal page closes itself on back; the main page leaves the decision to the platform.
            if (RealParent is Application application && this != application.MainPage)
            {
                application.PopModal();
                return true;
            }
            return false;
        }

        // Host-facing: the platform's back key.
        public bool SendBackButtonPressed() => OnBackButtonPressed();

        // For the platform (Xamarin.Forms.Platform.Android): a page is about to appear.
        internal static Action<Page> Showing;

        // Host-facing: the platform shows the page.
        public void SendAppearing()
        {
            // Unlike Xamarin.Forms, the application is not told when a page appears or disappears
            // here, so no Application.PageAppearing or PageDisappearing event is raised.
            if (_hasAppeared)
                return;
            _hasAppeared = true;
            Showing?.Invoke(this);
            OnAppearing();
            Appearing?.Invoke(this, EventArgs.Empty);
            ShownChildPage?.SendAppearing();
        }

        // Host-facing: the platform hides the page.
        public void SendDisappearing()
        {
            if (!_hasAppeared)
                return;
            ShownChildPage?.SendDisappearing();
            _hasAppeared = false;
            OnDisappearing();
            Disappearing?.Invoke(this, EventArgs.Empty);
        }

        // Hides the old child page and shows the new one, if this page is shown.
        internal void SwitchShownChild(Page oldPage, Page newPage)
        {
            if (!_hasAppeared)
                return;
            oldPage?.SendDisappearing();
            newPage?.SendAppearing();
        }
    }

    public class TemplatedPage : Page
    {
        public static readonly BindableProperty ControlTemplateProperty = BindableProperty.Create(nameof(ControlTemplate), typeof(ControlTemplate), typeof(TemplatedPage), null,
            propertyChanged: (bindable, oldValue, newValue) => ((TemplatedPage)bindable).ShowContentOrTemplate());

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
    public class ContentPage : TemplatedPage
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentPage), null,
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                var page = (ContentPage)bindable;
                if (page.ControlTemplate == null)
                    page.ShowContentOrTemplate();
            });

        public View Content
        {
            get => (View)GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        internal override View TemplatedContent => Content;
    }

    public abstract class MultiPage<T> : Page where T : Page
    {
        readonly ObservableCollection<T> _children = new ObservableCollection<T>();
        T _currentPage;

        protected MultiPage()
        {
            _children.CollectionChanged += OnChildrenChanged;
        }

        public IList<T> Children => _children;

        public T CurrentPage
        {
            get => _currentPage;
            set
            {
                if (_currentPage == value)
                    return;
                T old = _currentPage;
                OnPropertyChanging();
                _currentPage = value;
                OnPropertyChanged();
                OnCurrentPageChanged();
                SwitchShownChild(old, value);
            }
        }

        public event EventHandler CurrentPageChanged;

        internal override Page ShownChildPage => _currentPage;

        protected virtual void OnCurrentPageChanged()
        {
            CurrentPageChanged?.Invoke(this, EventArgs.Empty);
        }

        // The back key goes to the page shown first.
        protected override bool OnBackButtonPressed()
        {
            if (_currentPage != null && _currentPage.SendBackButtonPressed())
                return true;
            return base.OnBackButtonPressed();
        }

        void OnChildrenChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            InternalChildren.Clear();
            foreach (T page in _children)
                InternalChildren.Add(page);
            if (_currentPage == null || !_children.Contains(_currentPage))
                CurrentPage = _children.FirstOrDefault();
        }
    }

    public class CarouselPage : MultiPage<ContentPage>
    {
    }

    public class MasterDetailPage : Page
    {
        Page _master;
        Page _detail;

        /// <summary>
        /// Master and Detail accept null and a Master without a Title in this stub; Xamarin.Forms
        /// throws when either is set back to null and when the Master page has no Title. This stub
        /// also has no IsPresented.
        /// </summary>
        public Page Master
        {
            get => _master;
            set => SetChild(ref _master, value);
        }

        public Page Detail
        {
            get => _detail;
            set
            {
                Page old = _detail;
                SetChild(ref _detail, value);
                SwitchShownChild(old, value);
            }
        }

        internal override Page ShownChildPage => _detail;

        void SetChild(ref Page field, Page value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (field == value)
                return;
            OnPropertyChanging(name);
            if (field != null)
                InternalChildren.Remove(field);
            field = value;
            if (field != null)
                InternalChildren.Add(field);
            OnPropertyChanged(name);
        }
    }

    public class NavigationPage : Page
    {
        public static readonly BindableProperty HasNavigationBarProperty = BindableProperty.CreateAttached("HasNavigationBar", typeof(bool), typeof(NavigationPage), true);
        public static readonly BindableProperty BarBackgroundColorProperty = BindableProperty.Create(nameof(BarBackgroundColor), typeof(Color), typeof(NavigationPage), Color.Default);
        public static readonly BindableProperty BarTextColorProperty = BindableProperty.Create(nameof(BarTextColor), typeof(Color), typeof(NavigationPage), Color.Default);

        public NavigationPage(Page root)
        {
            InternalChildren.Add(root);
            CurrentPage = root;
        }

        public Color BarBackgroundColor
        {
            get => (Color)GetValue(BarBackgroundColorProperty);
            set => SetValue(BarBackgroundColorProperty, value);
        }

        public Color BarTextColor
        {
            get => (Color)GetValue(BarTextColorProperty);
            set => SetValue(BarTextColorProperty, value);
        }

        public Page CurrentPage { get; private set; }

        internal IReadOnlyList<Page> Stack => InternalChildren.Cast<Page>().ToList();

        internal override Page ShownChildPage => CurrentPage;

        public static void SetHasNavigationBar(BindableObject page, bool value)
        {
            page.SetValue(HasNavigationBarProperty, value);
        }

        /// <summary>
        /// Push and pop raise no Pushed or Popped event here, unlike Xamarin.Forms.
        /// </summary>
        internal Task PushAsync(Page page)
        {
            if (InternalChildren.Contains(page))
                throw new InvalidOperationException("Page must not already have a parent.");
            Page old = CurrentPage;
            InternalChildren.Add(page);
            SetCurrentPage(page);
            SwitchShownChild(old, page);
            return Task.CompletedTask;
        }

        internal Task<Page> PopAsync()
        {
            if (InternalChildren.Count <= 1)
                return Task.FromResult<Page>(null);
            Page popped = CurrentPage;
            InternalChildren.Remove(popped);
            SetCurrentPage((Page)InternalChildren[InternalChildren.Count - 1]);
            SwitchShownChild(popped, CurrentPage);
            return Task.FromResult(popped);
        }

        protected override bool OnBackButtonPressed()
        {
            if (CurrentPage.SendBackButtonPressed())
                return true;
            if (InternalChildren.Count > 1)
            {
                PopAsync();
                return true;
            }
            return base.OnBackButtonPressed();
        }

        void SetCurrentPage(Page page)
        {
            OnPropertyChanging(nameof(CurrentPage));
            CurrentPage = page;
            OnPropertyChanged(nameof(CurrentPage));
        }
    }

    /// <summary>
    /// This INavigation has no PopAsync, PopToRootAsync, InsertPageBefore or RemovePage, unlike the
    /// Xamarin.Forms interface.
    /// </summary>
    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        IReadOnlyList<Page> ModalStack { get; }
        Task PushAsync(Page page);
        Task PushModalAsync(Page page);
        Task<Page> PopModalAsync();
    }

    // Page.Navigation: pushes onto the enclosing NavigationPage; modal pages belong to the application.
    internal sealed class NavigationProxy : INavigation
    {
        readonly Element _owner;

        public NavigationProxy(Element owner)
        {
            _owner = owner;
        }

        public IReadOnlyList<Page> NavigationStack => FindNavigationPage()?.Stack ?? (IReadOnlyList<Page>)Array.Empty<Page>();

        public IReadOnlyList<Page> ModalStack => FindApplication()?.ModalPages ?? (IReadOnlyList<Page>)Array.Empty<Page>();

        public Task PushAsync(Page page)
        {
            NavigationPage navigationPage = FindNavigationPage();
            if (navigationPage == null)
                throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
            return navigationPage.PushAsync(page);
        }

        public Task PushModalAsync(Page page)
        {
            Application application = FindApplication() ?? throw new InvalidOperationException("The page is not shown by an Application.");
            application.PushModal(page);
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync()
        {
            Application application = FindApplication() ?? throw new InvalidOperationException("The page is not shown by an Application.");
            return Task.FromResult(application.PopModal());
        }

        NavigationPage FindNavigationPage()
        {
            for (Element element = _owner; element != null; element = element.Parent)
            {
                if (element is NavigationPage navigationPage)
                    return navigationPage;
            }
            return null;
        }

        Application FindApplication()
        {
            for (Element element = _owner; element != null; element = element.Parent)
            {
                if (element is Application application)
                    return application;
            }
            return Application.Current;
        }
    }

    public class Application : Element, IResourcesProvider
    {
        static Application s_current;

        readonly List<Page> _modalPages = new List<Page>();
        Page _mainPage;
        ResourceDictionary _resources;
        bool _isShown;

        public Application()
        {
            Current = this;
        }

        public static Application Current
        {
            get => s_current;
            set => s_current = value;
        }

        public Page MainPage
        {
            get => _mainPage;
            // A null MainPage is accepted in this stub, while Xamarin.Forms throws
            // ArgumentNullException.
            set
            {
                if (_mainPage == value)
                    return;
                Page shown = TopPage;
                OnPropertyChanging();
                foreach (Page modal in _modalPages.ToList())
                    RemoveLogicalChild(modal);
                _modalPages.Clear();
                if (_mainPage != null)
                    RemoveLogicalChild(_mainPage);
                _mainPage = value;
                if (_mainPage != null)
                    AddLogicalChild(_mainPage);
                OnPropertyChanged();
                if (_isShown)
                {
                    shown?.SendDisappearing();
                    _mainPage?.SendAppearing();
                }
            }
        }

        public ResourceDictionary Resources
        {
            get
            {
                if (_resources == null)
                    Resources = new ResourceDictionary();
                return _resources;
            }
            set
            {
                if (_resources == value)
                    return;
                if (_resources != null)
                    _resources.ValuesChanged -= OnResourcesChanged;
                _resources = value;
                if (_resources != null)
                    _resources.ValuesChanged += OnResourcesChanged;
                OnPropertyChanged();
                OnAncestryChanged();
            }
        }

        bool IResourcesProvider.IsResourcesCreated => _resources != null;

        internal IReadOnlyList<Page> ModalPages => _modalPages.ToList();

        // The page the user sees: the top modal page, else the main page.
        internal Page TopPage => _modalPages.Count > 0 ? _modalPages[_modalPages.Count - 1] : _mainPage;

        internal override IReadOnlyList<Element> LogicalChildrenInternal
        {
            get
            {
                var children = new List<Element>();
                if (_mainPage != null)
                    children.Add(_mainPage);
                children.AddRange(_modalPages);
                return children;
            }
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnSleep()
        {
        }

        protected virtual void OnResume()
        {
        }

        // Host-facing: the platform starts the application, then shows its main page.
        public void SendStart()
        {
            OnStart();
            _isShown = true;
            TopPage?.SendAppearing();
        }

        // Host-facing: the application goes to the background (pages get no Disappearing, as on Android).
        public void SendSleep()
        {
            OnSleep();
        }

        // Host-facing: the application comes back to the foreground.
        public void SendResume()
        {
            OnResume();
        }

        /// <summary>
        /// No ModalPushing or ModalPushed event is raised here, unlike the Xamarin.Forms
        /// Application. PopModal likewise raises no ModalPopping or ModalPopped, and a pop cannot
        /// be cancelled.
        /// </summary>
        internal void PushModal(Page page)
        {
            Page shown = TopPage;
            _modalPages.Add(page);
            AddLogicalChild(page);
            if (_isShown)
            {
                shown?.SendDisappearing();
                page.SendAppearing();
            }
        }

        internal Page PopModal()
        {
            if (_modalPages.Count == 0)
                return null;
            Page popped = _modalPages[_modalPages.Count - 1];
            _modalPages.RemoveAt(_modalPages.Count - 1);
            if (_isShown)
                popped.SendDisappearing();
            RemoveLogicalChild(popped);
            if (_isShown)
                TopPage?.SendAppearing();
            return popped;
        }

        void OnResourcesChanged(object sender, EventArgs e)
        {
            OnAncestryChanged();
        }
    }
}
