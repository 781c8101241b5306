namespace TwinCAT
{
}
