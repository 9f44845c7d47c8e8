/*
 * Pairs a target object with an integer Index, both public fields.
 */
using System;

namespace Calnodex.Control
{
    /// <summary>
    /// 界面控件
    /// </summary>
    public class DataSource
    {
        public object Target;
        public int Index = 0;
        public DataSource(object target)
        {
            Target = target;
        }
    }
}
