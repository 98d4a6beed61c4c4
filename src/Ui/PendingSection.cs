namespace DRADEREX.AddIns.Tower.Ui
{
    // A section waiting to be created, either picked from a library or built
    // from dimensions.
    internal sealed class PendingSection
    {
        /// <summary>
        /// Values for Source: picked from a library, or built from dimensions in SectionCreateForm.
        /// </summary>
        public const int SourceLibrary = 1;
        public const int SourceCreated = 2;

        public int Id;
        public int Source;
        /// <summary>
        /// Dimensions are in metres; the create form stores 0 for those its shape does not use.
        /// </summary>
        public double Depth;
        public double Width;
        public double Tf;
        public double Tw;
        public double Wall;
        public double Area;
        public int Material;
        public bool Mirror;
        public string Name = "";
        public string Library = "";
        public string Shape = "";
    }
}
