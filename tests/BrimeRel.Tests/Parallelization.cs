// The app's statics (FormsHost, App, BeldarioServerCom.UrlBase) are shared by the "Forms" and "Server" collections:
// the start launches the whole app, which touches both, so collections run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
