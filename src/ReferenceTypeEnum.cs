// How a sensor reference was made. Lower values are more urgent (ShipAIBase.AddSensorEntry keeps the
// lowest); DirectSight is 0, so it is also the default and the empty marker of a recycled SensorEntry.
public enum ReferenceTypeEnum
{
	DirectSight,
	hit,
	major,
	move,
	minor
}
