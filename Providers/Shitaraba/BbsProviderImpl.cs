/*
 * Board provider for jbbs.livedoor.jp using EUC-JP. It declares no board-table URL, so the base
 * class returns an empty menu before ParseBoardTableContent would ever be called.
 */
using System;
using System.Text;

namespace Ixrodor.Providers.Shitaraba
{
    [DiFramework.Injectable]
    class BbsProviderImpl : BbsProvider
    {
        public override Encoding Encoding
        {
            get { return Encoding.GetEncoding("euc-jp"); }
        }

        public override string ToString()
        {
            return "jbbs.livedoor.jp";
        }

        protected override BoardInfo[] ParseBoardTableContent(string text)
        {
            throw new NotSupportedException();
        }
    }
}
