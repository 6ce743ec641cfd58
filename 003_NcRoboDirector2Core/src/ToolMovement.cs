namespace NcRoboDirector2.Core
{
    /// <summary>
    /// The axis of a jog movement in tool coordinates.
    /// </summary>
    public enum ToolMovement
    {
        TranslateX,
        TranslateY,
        TranslateZ,
        RotateX,
        RotateY,
        RotateZ
    }
}
