/*
 * A span of time, both ends included; FS.Equal matches a DateTime that lies within it.
 */
using System;

namespace Calnodex
{
    public class DateRange
    {
        public DateTime From;
        public DateTime To;
    }
}
