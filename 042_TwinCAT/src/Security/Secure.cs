namespace TwinCAT.Security
{
}
