/*
 * Immutable pairing of a level's name with its elevation.
 */
namespace ViewRanger.UI;

public sealed class LevelReference
{
	public string Name { get; }

	public double Elevation { get; }

	public LevelReference(string name, double elevation)
	{
		Name = name;
		Elevation = elevation;
	}
}
