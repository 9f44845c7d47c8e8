/*
 * Draws one text line for a GDraw in place of AM.DrawLine, when GDraw.Handle is set.
 */
namespace Calnodex
{
    public delegate void GDrawHandle(GDraw gd, string text, float x, float y);
}
