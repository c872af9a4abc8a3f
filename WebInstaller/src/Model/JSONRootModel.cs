/*
 * Empty class with only a parameterless constructor; it holds no state.
 */
namespace WebInstaller.Model
{
    public class JSONRootModel
    {
        public JSONRootModel()
        {
        }
    }


}
