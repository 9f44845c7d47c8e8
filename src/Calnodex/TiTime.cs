/*
 * Wraps one fixed moment, taken at construction unless given, and exposes its time-of-day parts
 * and an H:mm:ss string.
 */
using System;

namespace Calnodex {
    public class TiTime {
        private DateTime _T;

        public TiTime () {
            _T = DateTime.Now;
        }

        public TiTime (DateTime date) {
            _T = date;
        }

        public int Hour {
            get {
                return _T.Hour;
            }
        }

        public int Minute {
            get {
                return _T.Minute;
            }
        }

        public int Second {
            get {
                return _T.Second;
            }
        }

        public int Millisecond {
            get {
                return _T.Millisecond;
            }
        }

        /// <summary>
        /// Pads a single digit with one leading zero, so 5 becomes 05.
        /// </summary>
        private String P2 (int n) {
            if (n < 10) {
                return "0" + n;
            } else {
                return n.ToString();
            }
        }

        /// <summary>
        /// The hour is not padded: 9 hours, 5 minutes and 3 seconds prints as 9:05:03.
        /// </summary>
        public override String ToString () {
            return Hour + ":" + P2(Minute) + ":" + P2(Second);
        }
    }
}
