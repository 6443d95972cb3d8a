/*
 * Stores one string value per unique key in the configuration table.
 */
using System.ComponentModel.DataAnnotations;

namespace FileSync.Sync.Data;

public class ConfigurationEntry
{
	[Key]
	public string Key { get; set; } = "";
	
	public string Value { get; set; } = "";
}
