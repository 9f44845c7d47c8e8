/*
 * Plain data holder for a command with its type, condition, target and time.
 */
using System;

namespace Calnodex {
    public class Task {
        public String Command = "";
        public int Type;
        public String Condition = "";
        public Object Target;
        public DrObj Dr;
        public DateTime When;
    }
}
