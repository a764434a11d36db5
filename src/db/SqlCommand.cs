/*
 * Declares a class with a private StringBuilder field and an empty constructor.
 */
using System.Text;

namespace VODRecorder2.db
{
    public class SqlCommand
    {
        private StringBuilder sql;

        public SqlCommand()
        {
        }
    }
}
