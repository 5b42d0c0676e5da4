/*
 * Empty marker type that Logging uses to select its shared logger.
 */
namespace Daldemex.TimingUC.Utils{
    public class NoType{
    }
}
