/*
 * Builds binary patches between two files and applies them through BinaryPatchUtility. BsDiff
 * reads both whole files and writes the patch, while BsPatch streams the old file into a newly
 * created output. The asynchronous variants are coroutines that yield a WaitForIEnumerator
 * wrapping AsynApply. In every apply, the patch is passed as a factory that opens a fresh stream
 * on each call.
 */
using System.Collections;
using System.IO;

namespace calrivio.FileSystem
{
    public class BsManager
    {
        /// <summary>
        /// 生成差异文件
        /// </summary>
        /// <param name="szOldFile"></param>
        /// <param name="szNewFile"></param>
        /// <param name="szPatchFile"></param>
        public static void BsDiff(string szOldFile, string szNewFile, string szPatchFile)
        {
            // Create the patch.
            using (var patchStream = new FileStream(szPatchFile, FileMode.Create))
            {
                // Both files are read fully into memory before the patch is built, so memory use
                // grows with the sum of their sizes.
                BinaryPatchUtility.Create(File.ReadAllBytes(szOldFile), File.ReadAllBytes(szNewFile), patchStream);
            }
        }

        /// <summary>
        /// 完整文件---->差异文件---->完整文件
        /// </summary>
        /// <param name="szOldFile"></param>
        /// <param name="szNewFile"></param>
        /// <param name="szPatchFile"></param>
        public static void BsPatch(string szOldFile, string szNewFile, string szPatchFile)
        {
            // Apply the patch.
            using (var input = new FileStream(szOldFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (var output = new FileStream(szNewFile, FileMode.Create))
                {
                    // FileMode.Create truncates any existing new file first, and each call of the
                    // factory opens a separate read-only stream on the patch file.
                    BinaryPatchUtility.Apply(input, () => { return new FileStream(szPatchFile, FileMode.Open, FileAccess.Read, FileShare.Read); }, output);
                }
            }
        }

        public static IEnumerator AsynBsPatch(string szOldFile, string szNewFile, string szPatchFile)
        {
            // Apply the patch.
            using (var input = new FileStream(szOldFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (var output = new FileStream(szNewFile, FileMode.Create))
                {
                    // The using blocks stay open across the yield, so both files remain open until
                    // the coroutine resumes after the wrapped apply or is disposed.
                    yield return new WaitForIEnumerator(BinaryPatchUtility.AsynApply(input, () => { return new FileStream(szPatchFile, FileMode.Open, FileAccess.Read, FileShare.Read); }, output));
                }
            }
        }

        public static IEnumerator AsynBsPatch(string szOldFile, string szNewFile, MemoryStream PatchFile)
        {
            // Apply the patch.
            using (var input = new FileStream(szOldFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (var output = new FileStream(szNewFile, FileMode.Create))
                {
                    // Each factory call wraps the memory stream's underlying array in a new stream
                    // positioned at its start, whatever PatchFile's own position is.
                    yield return new WaitForIEnumerator(BinaryPatchUtility.AsynApply(input, () => { return new MemoryStream(PatchFile.GetBuffer()); }, output));
                }
            }
        }

        public static string GetMessage()
        {
            // Reads a static field, so the text belongs to whichever patch operation last set it.
            return BinaryPatchUtility.m_szMessage;
        }
    }
}
