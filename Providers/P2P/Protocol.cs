namespace Ixrodor.Providers.P2P
{
    using System;

    /// <summary>
    /// P2P通信の標準プロトコルを実装する機能を提供します。
    /// </summary>
    public static class Protocol
    {
        /// <summary>
        /// プロトコルの版番号のメジャー番号
        /// </summary>
        public const int VERSION_MAJOR = 1;
        /// <summary>
        /// プロトコルの版番号のマイナー番号
        /// </summary>
        public const int VERSION_MINOR = 10;
        /// <summary>
        /// プロトコルの標準版番号
        /// </summary>
        public static Version CurrentVersion = new Version(VERSION_MAJOR, VERSION_MINOR);
        /// <summary>
        /// ブーストの時刻を伝送する機能を持つ最初の版
        /// </summary>
        public static Version VersionToBoost = new Version(1, 1);
        /// <summary>
        /// プログラム版番号を伝送する機能を持つ最初の版
        /// </summary>
        public static Version VersionToSendProgVer = new Version(1, 2);
        /// <summary>
        /// 補足パラメータを伝送する機能を持つ最初の版
        /// </summary>
        public static Version VersionToSendFullFields = new Version(1, 3);
        public static Version VersionToUseLocationId = new Version(1, 3);
        /// <summary>
        /// ヘッダとの関係に起因する不都合を防止する機能を持つ最初の版
        /// </summary>
        public static Version VersionToEncodeContents = new Version(1, 4);
        /// <summary>
        /// PID を送信する機能を持つ最初の版
        /// </summary>
        public static Version VersionToSendPeerId = new Version(1, 5);
        /// <summary>
        /// 再送受付受付回答を受信する機能を持つ最初の版
        /// </summary>
        public static Version VersionToAcceptRetrieve = new Version(1, 6);
        /// <summary>
        /// (Nico)記事購読を送信する機能を持つ最初の版
        /// </summary>
        public static Version VersionToSubscribeArticle = new Version(1, 7);
        /// <summary>
        /// 生情報(1.7)を伝送する機能を持つ最初の版（単行）
        /// </summary>
        public static Version VersionToSendRawDataOld = new Version(1, 8);
        /// <summary>
        /// 生情報(1.7)を伝送する機能を持つ最初の版（複行）
        /// </summary>
        public static Version VersionToSendRawData = new Version(1, 9);
        /// <summary>
        /// 配信者型手法を伝送する機能を持つ最初の版
        /// </summary>
        public static Version VersionToCrawl = new Version(1, 10);
        /// <summary>
        /// UTC を伝送する機能を持つ最初の版
        /// </summary>
        public static Version VersionToUseUtc = new Version(1, 10);
        /// <summary>
        /// タイムシグナル情報源速度別ドメイン整理を伝送する機能を持つ最初の版
        /// </summary>
        public static Version VersionToStrictCache = new Version(1, 10);
    }
}
