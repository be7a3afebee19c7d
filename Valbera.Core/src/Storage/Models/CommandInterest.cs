/*
 * A plain storage record of a command, with its category, file type id, last interest time and
 * external flag.
 */
namespace Valbera.Core.Storage.Models
{
	public class CommandInterest
	{
		public int Id { get; set; }
		public string Category { get; set; }
		public string Command { get; set; }
		public string FileTypeId { get; set; }
		public DateTime LastInterest { get; set; }
		public bool IsExternal { get; set; }
	}
}
