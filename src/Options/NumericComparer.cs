/*
 * Orders FileInfo objects by their Name using StringLogicalComparer, through the non-generic
 * IComparer interface.
 */
using System.Collections;
using System.IO;

namespace FirstCutTimelapse.Options
{
    public class NumericComparer : IComparer
    {
        public NumericComparer()
        {
        }
        /// <summary>
        /// Numeric sorter - implements IComparer
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public int Compare(object x, object y)
        {
            if (x is FileInfo && y is FileInfo)
            {
                return StringLogicalComparer.Compare(((FileInfo)x).Name, ((FileInfo)y).Name);
            }

            // Any pair that is not two FileInfo objects gives -1, whatever the order of the
            // arguments.
            return -1;
        }
    }
}
