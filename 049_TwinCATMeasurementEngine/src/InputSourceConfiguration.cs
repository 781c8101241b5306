namespace TwinCAT.Measurement.Engine
{
}
