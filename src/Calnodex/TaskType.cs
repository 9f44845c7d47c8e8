namespace Calnodex
{
    public static class TaskType
    {
        public const int DeleteCtr = 0;
        public const int DelayRun = 1;
    }
}
