/*
 * Base class for the data services. The cmd property creates one FocusDBCommand on first access
 * and reuses it after that, and callers can also assign one. Close acts only if a command exists.
 */
using Focus.DBFactory;

namespace Focus.DataService
{
    public class DataSrv
    {
        FocusDBCommand _cmd = null;

        public FocusDBCommand cmd
        {
            get
            {
                if (_cmd == null)
                {
                    _cmd = new FocusDBCommand();
                }
                return _cmd;
            }
            set
            {
                _cmd = value;
            }
        }

        public void Close()
        {
            if (_cmd != null)
            {
                _cmd.Close();
            }
        }
    }
}
