namespace TreehouseUI
{
    /// <summary>
    /// Raised by InkControl when a pen stroke ends; the arguments hold its averaged start and end.
    /// </summary>
    public delegate void TossEventHandler(object sender, TossEventArgs e);
}
