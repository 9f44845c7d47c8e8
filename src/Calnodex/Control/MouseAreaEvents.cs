/*
 * Wraps a Windows Forms MouseEventArgs and adds settable fields for modifier keys, a command code,
 * wheel delta, a return flag and a parent link. The read-only properties forward to the wrapped
 * event, so after the parameterless constructor they throw NullReferenceException until E is set.
 */
using System.Drawing;
using System.Windows.Forms;
using Calnodex.Control;
namespace Calnodex.Control
{
    /// <summary>
    /// 鼠标事件
    /// </summary>
    public class MouseAreaEvents
    {
        System.Windows.Forms.MouseEventArgs E;
        public int MouseCommand = 0;
        /// <summary>
        /// Separate from the Delta property and never filled from the wrapped event; it stays 0
        /// unless set.
        /// </summary>
        public int DeltaWheel = 0;
        public bool Return = false;
        public bool IsCtrl = false;
        public bool IsAlt = false;
        public bool IsShift = false;
        public MouseAreaEvents Parent=null;
        public MouseAreaEvents()
        {

        }
        public MouseAreaEvents(System.Windows.Forms.MouseEventArgs e)
        {
            E = e;
        }
        /// <summary>
        /// 鼠标类型
        /// </summary>
        public System.Windows.Forms.MouseButtons Button
        {
            get
            { return E.Button; }
        }
        /// <summary>
        /// 点击次数
        /// </summary>
        public int Clicks
        {
            get
            { return E.Clicks; }
        }
        /// <summary>
        /// 滚轮值
        /// </summary>
        public int Delta
        {
            get
            { return E.Delta; }
        }
        /// <summary>
        /// 坐标
        /// </summary>
        public Point Location
        {
            get
            { return E.Location; }
        }
        /// <summary>
        /// 坐标
        /// </summary>
        public int X
        {
            get
            { return E.X; }
        }
        /// <summary>
        /// 坐标Y
        /// </summary>
        public int Y
        {
            get
            { return E.Y; }
        }
    }
}
