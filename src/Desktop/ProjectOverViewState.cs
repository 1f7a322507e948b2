namespace Desktop
{
    public static class ProjectOverViewState
    {
        // DesktopProjectOverviewState opens the tab given as its second parameter (an int; 1 = shared files)
        public static class ProjectOverviewTabs
        {
            public const int FILES = 1;
        }
    }
}
