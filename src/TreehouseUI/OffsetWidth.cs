namespace TreehouseUI
{
    /// <summary>
    /// A horizontal extent in tree units: Offset is the left edge and Width the extent.
    /// </summary>
    public struct OffsetWidth
    {
        public double Offset;
        public double Width;

        public OffsetWidth(double offset, double width)
        {
            Offset = offset;
            Width = width;
        }
    }
}
