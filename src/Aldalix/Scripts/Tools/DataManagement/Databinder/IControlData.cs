/*
 * Declares an interface with no members, so implementing it requires nothing.
 */
namespace Aldalix.DataManagement
{
	public interface IControlData
	{
	}
}
