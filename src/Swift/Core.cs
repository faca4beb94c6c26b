using System;
using System.Collections.Generic;

namespace Swift
{
    /// <summary>
    /// Core contains game components.
    /// </summary>
    public class Core : Component
    {
        /// <summary>
        /// Constructor to create the Core. Creates an empty component container
        /// </summary>
        public Core()
        {
            // A Core owns its own container, so components added through it live here rather than
            // in a parent.
            Container = new ComponentContainer();
        }

        /// <summary>
        /// Function to run one frame of all frame driven components
        /// </summary>
        /// <param name="timeElapsed">time"</param>
        public virtual void RunOneFrame(int timeElapsed)
        {
            List<Component> all = Container.All;

            for (int i = 0; i < all.Count; ++i)
            {
                Component com = all[i];

                // Only IFrameDrived components are ticked; the others are stored but skipped each
                // frame.
                if (com is IFrameDrived)
                {
		            long time = TimeUtil.GetTime();

                    // An exception from one component is logged and the loop goes on, so one
                    // failure does not stop the rest of the frame.
                    try 
                    {
                        (com as IFrameDrived).OnFrame(timeElapsed);
                    }
                    catch (Exception e)
                    {
                        LogManager.Instance.Error("Core OnTimeElapsed Exception: " + e.ToString());
                    }

		            int used = (int)(TimeUtil.GetTime() - time);
		
		            // Calls that take less than one TimeUtil unit are not recorded in the load
		            // data.
		            if (used > 0)
		            {
			            PerformanceUtil.AddLoadData(com.Name, used);
		            }

                 }
            }

         }


        /// <summary>
        /// Closes every contained component in container order; the core has nothing else of its
        /// own to close.
        /// </summary>
        public override void Close()
        {
            List<Component> all = Container.All;

	        for (int i = 0; i < all.Count; ++i)
	        {
		        all[i].Close();
	        }
        }

    }
}
