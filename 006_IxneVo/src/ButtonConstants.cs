/*
 * Holds one shared, writable button width, set to 200.
 */
namespace IxneVo
{
    public class ButtonConstants
    {
        public ButtonConstants()
        {

        }

        public static int BUTTON_WIDTH = 200;
    }
}
