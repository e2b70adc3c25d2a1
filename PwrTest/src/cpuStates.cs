/*
 * Holds one processor's performance and throttle states, each kept in a fixed ten-slot array with
 * a count of the slots used.
 */
using System;

namespace PwrTest
{
    public class cpuStates
    {
        /// <summary>
        /// Capacity of both state arrays; number_of_pState and number_of_tState must stay at or
        /// below it.
        /// </summary>
        private const int MAX_NUM_STATE = 10;

        public int cpuid;
        public int max_cpu_freq;
        public int number_of_pState;
        public int number_of_tState;
 
        public string instance_name;

        public pStateInfo[] pState = new pStateInfo[MAX_NUM_STATE];

        public struct pStateInfo
        {
         public int state_id; //Index
         public int freq;
         public int purcent;
        }

        public tStateInfo[] tState = new tStateInfo[MAX_NUM_STATE];

        public struct tStateInfo
        {
         public int state_id; //Index
         public int freq;
         public int purcent;
        }
    }
}
