namespace AllaVio
{
    // Имена хранятся в настройках строкой (AppSettings.LabelOrientationString)
    public enum LabelOrientation
    {
        Landscape,
        Portrait,
        Landscape180,
        Portrait180
    }
}
