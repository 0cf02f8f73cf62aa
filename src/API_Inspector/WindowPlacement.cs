/*
 * Serializable record of a window's show state, flags, and its minimized, maximized and normal
 * positions.
 */
namespace API_Inspector;

[Serializable]
public struct WindowPlacement
{
    public int length;
    public int flags;
    public int showCmd;
    public Point minPosition;
    public Point maxPosition;
    public Rect normalPosition;
}
