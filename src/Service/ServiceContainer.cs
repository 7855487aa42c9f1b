namespace QUAVOTEC.Service
{
    /// <summary>
    /// Services that the start sets up for the view models.
    /// </summary>
    public static class ServiceContainer
    {
        public static DialogService DialogService { get; set; }
    }
}
