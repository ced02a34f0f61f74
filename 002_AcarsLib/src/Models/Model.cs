/*
 * Base for stored models: LiteDB document Id plus Prism change notification.
 */
using LiteDB;
using Prism.Mvvm;

namespace AcarsLib.Models
{
	public class Model : BindableBase
	{
		[BsonId]
		public int Id { get; set; }
	}
}
