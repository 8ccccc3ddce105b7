/*
 * Holds field-only classes, one per JSON section, with no behaviour; each field's type fixes the
 * range and form of its value.
 */
using System;

namespace PASystemDetails
{
    // The sections of the posted JSON; Newtonsoft serializes the public fields under their names.

    public class WindowsUpdates
    {
        /// <summary>
        /// UInt16 caps the count at 65535.
        /// </summary>
        public UInt16 total_count;
    }

    public class AnitVirusStatus
    {
        public string display_name;
        /// <summary>
        /// These three are ints rather than bools, so they serialize as numbers.
        /// </summary>
        public int product_enabled;
        public int on_access_scanning;
        public int upto_date_definitions;
        public string version;
    }

    public class SystemInfomation
    {
        /// <summary>
        /// Signed, so negative values are allowed.
        /// </summary>
        public Int16 current_time_zone;
        public string daylight_in_effect;
        public string domain;
        public string manufacturer;
        public string model;
        public UInt32 number_of_processors;
        public string system_type;
        public UInt64 total_physical_memory;
        public string caption;
        public string os_architecture;
        public string version;
        public string last_boot_up_time;
        public string local_date_time;
        public UInt64 size_stored_in_paging_files;
        public UInt16 firewall_enabled;
    }

    public class CPUInfomation
    {
        public string name;
        public UInt32 number_of_cores;
        public UInt32 max_clock_speed;
        public string processor_id;
        public string device_id;
    }

    public class DriveInfomation
    {
        public string index;
        public string status;
    }

    public class ScheduledTasks
    {
        public string task_name;
        public string status;
        public string last_run_time;
        /// <summary>
        /// Nullable, so an unknown result can be left null and is serialized as null.
        /// </summary>
        public UInt32? last_result;
    }
}
