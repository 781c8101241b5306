namespace TwinCAT.SystemService.UI
{
    /// <summary>
    /// A control of the system service that shows one route target: the host sets <see cref="Target"/> when the view is
    /// opened on a target (<see cref="OnActivate"/>) and sets it to null when the view is left (<see cref="OnDeactivate"/>).
    /// </summary>
    public class SystemServiceTargetBaseControl : SystemServiceBaseControl
    {
        protected RouteTarget target;

        public RouteTarget Target
        {
            get { return this.target; }
            set
            {
                if (this.target != null)
                {
                    OnDeactivate();
                }
                if (value != null)
                {
                    OnActivate(value);
                }
            }
        }

        protected virtual void OnActivate(RouteTarget target)
        {
            this.target = target;
        }

        protected virtual void OnDeactivate()
        {
            this.target = null;
        }
    }
}
