using UnityEngine;

namespace DistractionGrenade
{
    // Runs ahead of other scripts each frame and has the driver restore its base pose first.
    // Removes itself once its driver is gone.
    [DefaultExecutionOrder(-30000)]
    public class DanceEarlyReset : MonoBehaviour
    {
        internal DanceDriver driver;

        /// <summary>
        /// Execution order -30000 runs this before every script at the default order of zero.
        /// </summary>
        private void Update()
        {
            if (driver == null) { Destroy(this); return; }
            driver.RestoreBase();
        }
    }
}
