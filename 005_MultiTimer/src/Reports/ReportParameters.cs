/*
 * Holds a report's filter choices. Each All flag is paired with a specific client, project or
 * color. All four time properties read TimeRange, so it must be set first: both start times return
 * StartTime, while the filter end uses RealEndTime rather than the displayed EndTime.
 */
using System;
using LorriNo.Wpf.Basic;
using LorriNo.Core;

namespace MultiTimer.Reports {
	public class ReportParameters {
        public NamedTimeRange TimeRange;

		public ReportParameters() {
		}

		public bool AllClients;
		public ClientData Client;

		public bool AllProjects;
		public ProjectData Project;

		public bool AllColors;
		public ColorHelper Color;

		public bool? NotBillable;

		public string Grouping;

		public DateTime? DisplayStartTime {
			get { return TimeRange.StartTime; }
		}

		public DateTime? FilterStartTime {
			get { return TimeRange.StartTime; }
		}

		public DateTime? DisplayEndTime {
			get { return TimeRange.EndTime; }
		}

		public DateTime? FilterEndTime {
			get { return TimeRange.RealEndTime; }
		}
	}
}
