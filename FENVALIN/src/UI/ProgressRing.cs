namespace FENVALIN.UI
{
    /// <summary>
    /// The spinner of the WaitingPanel template (part "_ring"): a WaitIndicator that runs while
    /// IsActive is set.
    /// </summary>
    public class ProgressRing : WaitIndicator
    {
        bool __isActive;

        public bool IsActive
        {
            get => __isActive;
            set
            {
                __isActive = value;
                if (value)
                {
                    Start();
                }
                else
                {
                    Stop();
                }
            }
        }
    }
}
