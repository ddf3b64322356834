// Sensor awareness of an object, in rising order: callers compare with < and >.
public enum VisibilityStates
{
	UNAWARE,
	CURIOUS,
	AWARE,
	IDENTIFIED
}
