/*
 * Gathers each processor's performance (P) and throttle (T) states into the shared static cpuInfo
 * array, one cpuStates entry per logical processor. Init creates the entries and then calls
 * GetCPUInfo, which must run after them because it writes into those objects. GetCPUInfo runs
 * either the pwrtest tool or a temporary VBScript that queries WMI, splits the text output into
 * lines and turns each state row into numbers. Processors missing from the output get processor
 * 0's P-states. If processor 0 still has none, every processor gets a single state at the maximum
 * clock speed.
 */
using System;
using System.IO;
using Tools;
using MachineInfo;

namespace PwrTest
{
	public class PwrTestEx
	{
		//=======================Public objects=================================
		public static string pwrtest_path ="";
		
		//=======================Private local objects=================================
		static bool initialized = false;
		/// <summary>
		/// Chooses the output format GetCPUInfo parses: true reads pwrtest's "/info:ppm" listing,
		/// false writes and runs the VBScript below; it starts false.
		/// </summary>
		static bool using_pwrtest = false;
		/// <summary>
		/// Gates every console diagnostic in this class.
		/// </summary>
		static bool DEBUG = false;
		/// <summary>
		/// The script echoes "Processor N" for each ProcessorStatus instance, then one row per
		/// state as "index frequency (percent%)  Performance" (Flags 1) or "Throttle" (Flags 2),
		/// then a short " " line that ends that processor's block.
		/// </summary>
		static string statesinfoScript = "on error resume next\r\n"
		       +"set Service = GetObject(\"winmgmts:{impersonationLevel=impersonate}!root/wmi\")\r\n"
		       +"set EnumSet = Service.InstancesOf(\"ProcessorStatus\")\r\n"
		       +"ProcessorCount = 0\r\n"
		       +"for each instance in EnumSet\r\n"
		       +"wscript\r\n"
		       +"wscript.echo \"Processor \" & ProcessorCount\r\n"
		       +"for i = 0 to instance.PerfStates.Count - 1\r\n"
		       +"set State = instance.PerfStates.State(i)\r\n"
		       +"if State.Flags = 1 then\r\n"
		       +"wscript.echo i & \" \" & State.Frequency & \" (\" & State.PercentFrequency & \"%) \" & \"  Performance\"\r\n"
		       +"end if\r\n"
		       +"if State.Flags = 2 then\r\n"
		       +"wscript.echo i & \" \" & State.Frequency & \" (\" & State.PercentFrequency & \"%) \" & \"  Throttle\"\r\n"
		       +"end if\r\n"
		       +"next\r\n"
		       +"wscript.echo \" \"\r\n"
		       +"ProcessorCount = ProcessorCount + 1\r\n"
		       +"next\r\n";
		//================================================================================
		
        public static cpuStates[] cpuInfo = new cpuStates[Environment.ProcessorCount];
		
        /// <summary>
        /// Guarded by initialized, so later calls neither recreate the entries nor query the states
        /// again.
        /// </summary>
        public static void Init()
        {
            if (!initialized)
            {
                for (int i = 0; i < Environment.ProcessorCount; i++)
                {
                    // GetCPUInfo dereferences these entries, so they must exist before it is
                    // called.
                    cpuInfo[i] = new cpuStates();
                }

                GetCPUInfo();

                if (IntPtr.Size == 8)//Is windows 64 bit
                {
                    if (DEBUG == true) Console.WriteLine("Windows is 64 bit");

                } else {
                    if (DEBUG == true) Console.WriteLine("Windows is 32 bit");
                }
                initialized = true;
            }
        }

        public static int GetCPUCount()
        {
            // Equals Environment.ProcessorCount as read when the array was created.
            return cpuInfo.Length;
        }
		
        /// <summary>
        /// Fills cpuInfo as a side effect and always returns an empty string.
        /// </summary>
        public static string GetCPUInfo()
        {    
            char[] line_delimiters = { '\n' };
            char[] item_delimiters = { ' ', '(',')','%','\r'};                    
            int cpu_ind = 0;
			
            // Major version 6 or above is Vista and later; older systems skip straight to the
            // maximum-frequency fallback at the end.
            if (Environment.OSVersion.Version.Major >= 6) //if windows Vista or Windows seven
            {
				if (using_pwrtest) { //If the PwerTest util has been found
					// Using PwerTest.exe
					string strCmdText;
					if (IntPtr.Size == 8) { //Is windows 64 bit
						// The tool path is relative, so it is resolved against the process's
						// working directory.
						strCmdText = "pwrtest_x64\\pwrtest /info:ppm";
					} else {
						strCmdText = "pwrtest_x86\\pwrtest /info:ppm";
					}

					string res = CommandTool.ExecuteCmdOut(strCmdText,true,true);
					
					if (res.Length > 0) {

						string[] lines = res.Split(line_delimiters);

						for (int j = 0; j < lines.Length; j++) {						
							// A processor block starts at a trimmed line beginning
							// "InstanceName:"; the "PerfStates" header is expected 3 lines below
							// it and the first state row 6 lines below that header.
							if (lines[j].Length > 50 && lines[j].Trim().Substring(0,13).CompareTo("InstanceName:") == 0) {
								j=j+3;							
								if(lines[j].Trim().Substring(0,10).CompareTo("PerfStates") == 0) { 
									cpuInfo[cpu_ind].cpuid = cpu_ind;
									//Go to first State
									j=j+6; 
									//Reset number of pState and tState
									cpuInfo[cpu_ind].number_of_pState = 0;
									cpuInfo[cpu_ind].number_of_tState = 0;
									//Read all states
									for(; lines[j].Length > 10; j++) {
										// Splitting on spaces, parentheses, '%' and '\r' leaves
										// the numbers and kind as the only non-empty tokens, taken
										// by position. For example, "0 2400 (100%)  Performance"
										// gives tokens 0, 2400, 100 and Performance, so the next
										// pState slot becomes state_id 0, freq 2400, purcent 100.
										// Any tokens after the kind are ignored.
										string[] Items = lines[j].Split(item_delimiters);
										int fs=0;
										int F=0;int index = 0; int S=0;
										for (int i = 0; i < Items.Length; i++) {
											if (Items[i].CompareTo("") != 0) {                                                           
												// Convert.ToInt32 throws FormatException if a row's
												// first three tokens are not integers.
												if (fs == 0) index=Convert.ToInt32(Items[i]);
												if (fs == 1) F = Convert.ToInt32(Items[i]);
												if (fs == 2) S = Convert.ToInt32(Items[i]);
												if (fs == 3) {
													if (Items[i].CompareTo("Throttle") == 0) {
														// Each kind has a ten-slot array (MAX_NUM_STATE), so
														// a processor's rows of one kind must stay within
														// ten.
														cpuInfo[cpu_ind].tState[cpuInfo[cpu_ind].number_of_tState].freq = F;
														cpuInfo[cpu_ind].tState[cpuInfo[cpu_ind].number_of_tState].state_id = index;
														cpuInfo[cpu_ind].tState[cpuInfo[cpu_ind].number_of_tState].purcent = S;
														cpuInfo[cpu_ind].number_of_tState += 1;
													}
													if (Items[i].CompareTo("Performance") == 0) {
														cpuInfo[cpu_ind].pState[cpuInfo[cpu_ind].number_of_pState].freq = F;
														cpuInfo[cpu_ind].pState[cpuInfo[cpu_ind].number_of_pState].state_id = index;
														cpuInfo[cpu_ind].pState[cpuInfo[cpu_ind].number_of_pState].purcent = S;
														cpuInfo[cpu_ind].number_of_pState += 1;
													}

												}
												fs++;
											}
										}   
									}
								}
								// Counts every InstanceName block, even one whose PerfStates
								// header was not found, so block order maps to processor index.
								cpu_ind++;
							}					
						}
						// If there are not enough states for all cpus i.e. in xen only state for cpu0 is set
						// then we fix the states for all cpus
						if (cpu_ind < Environment.ProcessorCount) {
							// Only the P-states and their count are copied from processor 0; the
							// T-states of these processors are left as they were.
							for (int i=cpu_ind; i < Environment.ProcessorCount; i++) {
								cpuInfo[i].number_of_pState = cpuInfo[0].number_of_pState;
								for (int j=0; j < cpuInfo[0].number_of_pState; j++) {
									cpuInfo[i].pState[j].freq = cpuInfo[0].pState[j].freq;
									cpuInfo[i].pState[j].state_id = cpuInfo[0].pState[j].state_id;
									cpuInfo[i].pState[j].purcent = cpuInfo[0].pState[j].purcent;
								}
							}
						}
					} else {
						if (DEBUG==true) Console.WriteLine("PwrTest utility not found!!!");
					}
					// Dumps the raw tool output when parsing produced no P-states for processor 0.
					if (cpuInfo[0].number_of_pState == 0 && DEBUG==true) Console.WriteLine("PwrTest output:"+res);
				} else { //PwrTest util has not been found
					// Using stateinfo.vbs
					//-----Create the script that request the CPUs info------
					string tmpname_script="stateinfo"+Environment.MachineName+".vbs";
					string tmpname_script_full = Path.Combine(Path.GetTempPath(), tmpname_script); 
					StreamWriter sw = new StreamWriter(tmpname_script_full);
					if (sw != null) {
						sw.WriteLine(statesinfoScript);
						sw.Close();
					} else {
						tmpname_script_full=tmpname_script; //If not able to create the script in the user temp directory try locally
						sw = new StreamWriter(tmpname_script_full);
						sw.WriteLine(statesinfoScript); 
						sw.Close();
					}	
					//----------------------------------------------------
					// Request CPU infor through script and ooutput into string res
					string res = CommandTool.ExecuteCmdOut("cscript \""+tmpname_script_full+"\"", true, true);
					
					//Delete the local script
					if (File.Exists(tmpname_script_full)) {
							// The script is removed as soon as its output has been captured.
							File.Delete(tmpname_script_full);
					}

					if (res.Length > 0) {

						string[] lines = res.Split(line_delimiters);

						for (int j = 0; j < lines.Length; j++) {						
							// The script's "Processor N" header is followed directly by its state
							// rows. The loop stops at the short " " line, because rows must be
							// longer than 15 characters.
							if (lines[j].Length > 9 && lines[j].Trim().Substring(0,9).CompareTo("Processor") == 0) {
									//Go to firsdt line
									j++; 
									cpuInfo[cpu_ind].cpuid = cpu_ind;
									//Reset number of pState and tState
									cpuInfo[cpu_ind].number_of_pState = 0;
									cpuInfo[cpu_ind].number_of_tState = 0;
									//Read all states
									for(; lines[j].Length > 15; j++) {
										string[] Items = lines[j].Split(item_delimiters);
										int fs=0;
										int F=0;int index = 0; int S=0;
										for (int i = 0; i < Items.Length; i++) {
											if (Items[i].CompareTo("") != 0) {                                                           
												if (fs == 0) index=Convert.ToInt32(Items[i]);
												if (fs == 1) F = Convert.ToInt32(Items[i]);
												if (fs == 2) S = Convert.ToInt32(Items[i]);
												if (fs == 3) {
													if (Items[i].CompareTo("Throttle") == 0) {
														cpuInfo[cpu_ind].tState[cpuInfo[cpu_ind].number_of_tState].freq = F;
														cpuInfo[cpu_ind].tState[cpuInfo[cpu_ind].number_of_tState].state_id = index;
														cpuInfo[cpu_ind].tState[cpuInfo[cpu_ind].number_of_tState].purcent = S;
														cpuInfo[cpu_ind].number_of_tState += 1;
													}
													if (Items[i].CompareTo("Performance") == 0) {
														cpuInfo[cpu_ind].pState[cpuInfo[cpu_ind].number_of_pState].freq = F;
														cpuInfo[cpu_ind].pState[cpuInfo[cpu_ind].number_of_pState].state_id = index;
														cpuInfo[cpu_ind].pState[cpuInfo[cpu_ind].number_of_pState].purcent = S;
														cpuInfo[cpu_ind].number_of_pState += 1;
													}

												}
												fs++;
											}
										}   
									}
								// Advances once per "Processor" header, so the Nth header fills
								// cpuInfo[N].
								cpu_ind++;
							}					
						}
						// If there are not enough states for all cpus i.e. in xen only state for cpu0 is set
						// then we fix the states for all cpus
						if (cpu_ind < Environment.ProcessorCount) {
							for (int i=cpu_ind; i < Environment.ProcessorCount; i++) {
								cpuInfo[i].number_of_pState = cpuInfo[0].number_of_pState;
								for (int j=0; j < cpuInfo[0].number_of_pState; j++) {
									cpuInfo[i].pState[j].freq = cpuInfo[0].pState[j].freq;
									cpuInfo[i].pState[j].state_id = cpuInfo[0].pState[j].state_id;
									cpuInfo[i].pState[j].purcent = cpuInfo[0].pState[j].purcent;
								}
							}
						}
					} else {
						if (DEBUG==true) Console.WriteLine("StateInfo utility not found!!!");
					}
					if (cpuInfo[0].number_of_pState == 0 && DEBUG==true) Console.WriteLine("StateInfo output:"+res);
				}
			} else { //Not win vista or win seven
               if (DEBUG == true) Console.WriteLine("No PStates found!!!");
            }
			// If still there is no P-States then we fix the state to the max frequency
			if (cpuInfo[0].number_of_pState == 0) { //Only fix with identity state then
				for (int cpu=0; cpu < cpuInfo.Length; cpu++) {
					if (DEBUG==true) Console.WriteLine("Fix to no p-states");
					cpuInfo[cpu].pState[cpuInfo[cpu].number_of_pState].freq = Convert.ToInt16(MachineInfoEx.cpuMaxClockSpeed());
					cpuInfo[cpu].pState[cpuInfo[cpu].number_of_pState].state_id = 0;
					cpuInfo[cpu].pState[cpuInfo[cpu].number_of_pState].purcent = 100;
					cpuInfo[cpu].number_of_pState++;
				}
			}
            return ""; 
        }
    }
}
