// Stand-in for the maker's EVTARA.FIT.SST library, which no registry serves: ComputerInfo reads
// the machine it runs on from /etc/os-release, /sys/class/dmi/id and /proc, and gives "Unknown"
// where a value can't be read there (on Windows the maker's library is installed instead).
using System;
using System.IO;
using System.Linq;

namespace EVTARA.FIT.SST
{
	public static class ComputerInfo
	{
		// SMBIOS chassis types, indexed by their number
		static readonly string[] ChassisTypes = { "Unknown", "Other", "Unknown", "Desktop", "Low Profile Desktop",
			"Pizza Box", "Mini Tower", "Tower", "Portable", "Laptop", "Notebook", "Hand Held", "Docking Station",
			"All in One", "Sub Notebook", "Space-Saving", "Lunch Box", "Main Server Chassis", "Expansion Chassis",
			"SubChassis", "Bus Expansion Chassis", "Peripheral Chassis", "RAID Chassis", "Rack Mount Chassis",
			"Sealed-case PC", "Multi-system Chassis", "Compact PCI", "Advanced TCA", "Blade", "Blade Enclosure",
			"Tablet", "Convertible", "Detachable", "IoT Gateway", "Embedded PC", "Mini PC", "Stick PC" };

		public static string OS
		{
			get { return Field("/etc/os-release", "PRETTY_NAME", '=') ?? Environment.OSVersion.VersionString; }
		}

		public static string Mfg
		{
			get { return ReadLine("/sys/class/dmi/id/sys_vendor"); }
		}

		public static string Model
		{
			get { return ReadLine("/sys/class/dmi/id/product_name"); }
		}

		public static string EnclosureType
		{
			get
			{
				int type;
				return int.TryParse(ReadLine("/sys/class/dmi/id/chassis_type"), out type) && type >= 0 && type < ChassisTypes.Length
					? ChassisTypes[type] : "Unknown";
			}
		}

		public static string Processor
		{
			get { return Field("/proc/cpuinfo", "model name", ':') ?? "Unknown"; }
		}

		public static double TotalRAMGB
		{
			get
			{
				// "MemTotal:       16318504 kB"
				string total = Field("/proc/meminfo", "MemTotal", ':');
				long kB;
				return total != null && long.TryParse(total.Split(' ')[0], out kB) ? kB / (1024.0 * 1024.0) : 0;
			}
		}

		static string ReadLine(string path)
		{
			try
			{
				string value = File.ReadAllText(path).Trim();
				return value.Length > 0 ? value : "Unknown";
			}
			catch (Exception)
			{
				return "Unknown";
			}
		}

		/// <summary>
		/// The value of the first "name[sep]value" line of the file, unquoted; null when there is none.
		/// </summary>
		static string Field(string path, string name, char separator)
		{
			try
			{
				return File.ReadLines(path)
					.Select(l => l.Split(new[] { separator }, 2))
					.Where(p => p.Length == 2 && p[0].Trim() == name)
					.Select(p => p[1].Trim().Trim('"'))
					.FirstOrDefault();
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
