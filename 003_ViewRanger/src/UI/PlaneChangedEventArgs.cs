/*
 * Event data naming which view-range plane changed and its new elevation.
 */
using System;

namespace ViewRanger.UI;

public class PlaneChangedEventArgs : EventArgs
{
	public ViewRangePlaneKind Kind { get; }

	public double NewElevation { get; }

	public PlaneChangedEventArgs(ViewRangePlaneKind kind, double newElevation)
	{
		Kind = kind;
		NewElevation = newElevation;
	}
}
