/*
 * Declares delegates for article events, generic timeout notices carrying a chain count, and
 * time-sync notices carrying a URI and a time difference.
 */
using System;
using System.Xml.Xsl;
using System.Xml.XPath;
using Chronos;

namespace Ixrodor.Providers
{
    #region デリゲート宣言
    public delegate void ArticleHandler(Article article);

    /// <summary>
    /// タイムアウト通知用
    /// </summary>
    public delegate void TimeoutHandler<T>(T monitor, int chainCount);
    /// <summary>
    /// 勝手に現在時刻取得。。
    /// </summary>
    public delegate void SynchronizeTimeHandler(Uri uri, TimeSpan s2l_diff);
    #endregion
}
