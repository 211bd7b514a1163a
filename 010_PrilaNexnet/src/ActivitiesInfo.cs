/*
 * Plain holder that carries arrays of activities, schemas, groups and functions together.
 */
using PrilaNex.AppModel;

namespace PrilaNex.net
{
	internal class ActivitiesInfo
	{
		public Activity[] Activities { get; set; }
		public ActivitySchema[] Schemas { get; set; }
		public ActivityGroup[] Groups { get; set; }
		public ActivityFunction[] Functions { get; set; }
	}

}
