/*
 * Base of the buffer types; its only state is a static flag.
 */
namespace msclr.interop
{
  internal class context_node_base
  {
    public static bool _Needs_Context = true;

    public context_node_base()
    {
    }
  }
}
