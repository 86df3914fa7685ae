/*
 * Scales a stroke width by RefDevice.Scaling, rounds it and forces the result odd. For example, 2
 * at scale 2 gives 4, which becomes 5.
 */
using System;

namespace BrimeRel.Models
{
    public class Utils
    {
        public static int ScaleStroke(int val)
        {
            int size= (int)Math.Round(val * RefDevice.Scaling);
            if((size %2 ) ==0)
            {
                size+=1;
            }
            return size;
            
        }

    }
}
