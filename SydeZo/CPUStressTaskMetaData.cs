/*
 * Supplies fixed metadata for a CPU stress diagnostic through ITaskMetaData, with its version read
 * from the running assembly.
 */
using System;
using System.Reflection;
using CDXCore.Interfaces;

namespace SydeZo
{
    public class CPUStressTaskMetaData : ITaskMetaData
    {
        public string TaskName => "CPUStressTask";
        public string TaskDescription =>
            "This diagnostic will run the CPU Stress Test on all logical cores of the CPU";
        /// <summary>
        /// Each read builds a new Guid from the same constant string, so the values always compare
        /// equal.
        /// </summary>
        public Guid TaskGuid => new Guid("{1BFE44AD-08B3-4689-887D-21AF923171B5}");        
        /// <summary>
        /// Falls back to 1.0.0 when the executing assembly's name carries no version.
        /// </summary>
        public Version TaskVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);                
    }
}
