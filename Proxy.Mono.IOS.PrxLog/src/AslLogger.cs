using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CoreFoundation;

namespace Proxy.Mono.IOS.PrxLog
{
	/// <summary>
	/// iOSのログ機能をラップしたログクラス
	/// </summary>
	public class AslLogger : Mono.Utility.PrxLog.IPrxLog
	{
		private const string ASL_KEY_MSG = "Message";
		private const string ASL_KEY_LEVEL = "Level";

		// ログレベルを文字列に変換するための定義
		private const string ASL_STRING_EMERG = "Emergency";
		private const string ASL_STRING_ALERT = "Alert";
		private const string ASL_STRING_CRIT = "Critical";
		private const string ASL_STRING_ERR = "Error";
		private const string ASL_STRING_WARNING = "Warning";
		private const string ASL_STRING_NOTICE = "Notice";
		private const string ASL_STRING_INFO = "Info";
		private const string ASL_STRING_DEBUG = "Debug";

		// OSが8以上かどうかを判定するフラグ
		private bool isiOS8OrGreater = false;

		/// <summary>
		/// 構造体体aslmsg*を文字列にして記録
		/// </summary>
		/// <param name="level">ログのレベル</param>
		/// <param name="aslmsg">構造体体へのポインタ</param>
		/// <param name="fmt">指定した文字列</param>
		/// <param name="arg0">記録する文字列全体</param>
		/// <returns>0 ログが出力されました</returns>
		[DllImport("/usr/lib/libSystem.dylib")]
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static extern int asl_log(IntPtr aslclient, IntPtr aslmsg, ASL_LEVEL level, string fmt, string arg0);

		/// <summary>
		/// libSystem.dylibで使用するフィルターマスクを指定
		/// </summary>
		/// <param name="aslclient">マップ対象変数</param>
		/// <param name="filtermask">フィルターマスクの種類</param>
		/// <returns>マップ対象のぞれぞれの数値</returns>
		[DllImport("/usr/lib/libSystem.dylib")]
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static extern int asl_set_filter(IntPtr aslclient, int filtermask);

		/// <summary>
		/// aslmsg_ptr型構造体(指定した文字列)を生成
		/// msgかdataをパラメータにとる
		/// </summary>
		/// <param name="MsgType">生成するデータ型</param>
		/// <returns>生成したデータ</returns>
		[DllImport("/usr/lib/libSystem.dylib")]
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static extern IntPtr asl_new(uint MsgType);

		/// <summary>
		/// aslmsg_ptr型構造体(指定した文字列)にkey-value対を参照をセットする
		/// 渡される値は、内部型aslmsg_ptr型構造体にコピーされるため、生成後に値を変更してもaslmsg_ptr型構造体には反映されない
		/// </summary>
		/// <param name="obj">aslmsg_ptr型から返された値</param>
		/// <param name="key">aslmsg_ptr型構造体に記録するキー名</param>
		/// <param name="value">記録するキーの値</param>
		/// <returns>キーにセットされた値</returns>
		[DllImport("/usr/lib/libSystem.dylib")]
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static extern IntPtr asl_set(IntPtr obj, string key, string value);

		/// <summary>
		/// ASLメッセージオブジェクトの参照カウントをデクリメントします
		/// さらに、参照数が0になった場合、メッセージ体を解放
		/// </summary>
		/// <param name="obj">aslmsg_ptr型から返された値</param>
		[DllImport("/usr/lib/libSystem.dylib")]
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static extern void asl_release(IntPtr obj);

		/// <param name="obj">aslmsg_ptr型から返された値</param>
		[DllImport("/usr/lib/libSystem.dylib")]
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static extern void asl_free(IntPtr obj);

        /// <summary>
		/// ログ出力
		/// asl_log()ではレベルを指定する必要があるが、asl_send()ではレベルを指定する必要はない
        /// </summary>
        /// <param name="aslmsg">aslmsg_ptr型から返された値</param>
        [DllImport("/usr/lib/libSystem.dylib")]
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static extern int asl_send(IntPtr aslclient, IntPtr aslmsg);

		/// <summary>
		/// ASLに記録する種類を定義
		/// </summary>
		private enum ASL_TYPE : uint
		{
			ASL_TYPE_MSG = 0x0
		}

		/// <summary>
		/// ASLに記録するレベルを定義
		/// </summary>
		private enum ASL_LEVEL : int
		{
			ASL_LEVEL_EMERG = 0x00000000,
			ASL_LEVEL_ALERT = 0x00000001,
			ASL_LEVEL_CRIT = 0x00000002,
			ASL_LEVEL_ERR = 0x00000003,
			ASL_LEVEL_WARNING = 0x00000004,
			ASL_LEVEL_NOTICE = 0x00000005,
			ASL_LEVEL_INFO = 0x00000006,
			ASL_LEVEL_DEBUG = 0x00000007,
		}

		/// <summary>
		/// 初期化
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public AslLogger()
		{
		}

        /// <summary>
        /// エラーレベルのログ出力
        /// </summary>
        /// <param name="module">記録するモジュール/ファイル名</param>
        /// <param name="threadId">スレッドID</param>
        /// <param name="format">記録する書式を指定</param>
        /// <param name="arguments">記録するデータ</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
		public void WriteError(string module, int threadId, string format, params object[] arguments) { WriteLog(ASL_LEVEL.ASL_LEVEL_ERR, module, threadId, format, arguments); }
        /// <summary>
        /// デバッグレベルのログ出力
        /// </summary>
        /// <param name="module">記録するモジュール/ファイル名</param>
        /// <param name="threadId">スレッドID</param>
        /// <param name="format">記録する書式を指定</param>
        /// <param name="arguments">記録するデータ</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
		public void WriteDebug(string module, int threadId, string format, params object[] arguments) { WriteLog(ASL_LEVEL.ASL_LEVEL_DEBUG, module, threadId, format, arguments); }
        /// <summary>
        /// 情報レベルのログ出力
        /// </summary>
        /// <param name="module">記録するモジュール/ファイル名</param>
        /// <param name="threadId">スレッドID</param>
        /// <param name="format">記録する書式を指定</param>
        /// <param name="arguments">記録するデータ</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
		public void WriteInfo(string module, int threadId, string format, params object[] arguments) { WriteLog(ASL_LEVEL.ASL_LEVEL_INFO, module, threadId, format, arguments); }
        /// <summary>
        /// 警告レベルのログ出力
        /// </summary>
        /// <param name="module">記録するモジュール/ファイル名</param>
        /// <param name="threadId">スレッドID</param>
        /// <param name="format">記録する書式を指定</param>
        /// <param name="arguments">記録するデータ</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
		public void WriteWarning(string module, int threadId, string format, params object[] arguments) { WriteLog(ASL_LEVEL.ASL_LEVEL_WARNING, module, threadId, format, arguments); }
        /// <summary>
        /// 例外のログ出力
        /// </summary>
        /// <param name="module">記録するモジュール/ファイル名</param>
        /// <param name="threadId">スレッドID</param>
        /// <param name="ex">記録する例外</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
		public void WriteException(string module, int threadId, Exception ex) { WriteLog(ASL_LEVEL.ASL_LEVEL_ERR, module, threadId, "Exception: {0}\n\n{1}", ex.Message, ex.StackTrace); }

		/// <summary>
		/// 未使用
		/// </summary>
		public IntPtr LoggerContext
		{
			get;
			[MethodImpl(MethodImplOptions.NoInlining)]
			set;
		}

		/// <summary>
		/// ログ出力
		/// asl_log()ではレベルを指定する必要があるが、asl_send()ではレベルを指定する必要はない
		/// </summary>
		/// <param name="level">記録するレベルを指定</param>
		/// <param name="module">記録するモジュール/ファイル名</param>
		/// <param name="threadId">スレッドID</param>
		/// <param name="format">記録する書式を指定</param>
		/// <param name="arguments">記録するデータ</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void WriteLog(ASL_LEVEL level, string module, int threadId, string format, params object[] arguments)
		{
			// iOS 10 replaced ASL with the unified system log (os_log): the message goes there with its ASL level's name.
			string message;
			try { message = (arguments == null || arguments.Length == 0) ? format : string.Format(format, arguments); }
			catch (FormatException) { message = format; }
			string[] names = { ASL_STRING_EMERG, ASL_STRING_ALERT, ASL_STRING_CRIT, ASL_STRING_ERR, ASL_STRING_WARNING, ASL_STRING_NOTICE, ASL_STRING_INFO, ASL_STRING_DEBUG };
			OSLogLevel osLevel = level <= ASL_LEVEL.ASL_LEVEL_CRIT ? OSLogLevel.Fault : level == ASL_LEVEL.ASL_LEVEL_ERR ? OSLogLevel.Error
				: level == ASL_LEVEL.ASL_LEVEL_INFO ? OSLogLevel.Info : level == ASL_LEVEL.ASL_LEVEL_DEBUG ? OSLogLevel.Debug : OSLogLevel.Default;
			OSLog.Default.Log(osLevel, $"{names[(int)level]} {module}[{threadId}]: {message}");
		}
	}
}
