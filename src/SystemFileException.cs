/*
 * Exception that carries an integer ErrorCode next to its message; GetChfFileInfo throws it with
 * codes 101 and 102. The code is saved in serialization data under the key "ErrorCode" and read
 * back from it, so GetObjectData and the serialization constructor have to use the same key.
 */
using System;
using System.Runtime.Serialization;

namespace TelraVo {
[Serializable]
public class SystemFileException : ApplicationException
{
    /// <summary>
    /// シリアライズされたデータからSystemFileExceptionクラスのインスタンスを初期化します。
    /// </summary>
    /// <param name="info">オブジェクトに関するシリアル化またはデシリアル化に必要なデータ。</param>
    /// <param name="context">転送元または転送先に関するコンテキスト情報。</param>
    protected SystemFileException(SerializationInfo info, StreamingContext context)
        : base(info, context)
    {
        // Deserialization expects the "ErrorCode" entry that GetObjectData adds.
        ErrorCode = info.GetInt32("ErrorCode");
    }

    /// <summary>
    /// 指定したエラーコードとエラーメッセージ、および、このエラーの根本原因である内部例外への参照を格納するSystemFileExceptionクラスの新しいインスタンスを初期化します。
    /// </summary>
    /// <param name="errorCode">エラーコード。</param>
    /// <param name="message">エラーを説明する文字列。</param>
    /// <param name="innerException">現在の例外に関する原因として扱われる例外。</param>
    public SystemFileException(int errorCode, string message, Exception innerException)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
    }

    /// <summary>
    /// 指定したエラーコードとエラーメッセージを使用して、SystemFileExceptionクラスの新しいインスタンスを初期化します。
    /// </summary>
    /// <param name="errorCode">エラーコード。</param>
    /// <param name="message">エラーを説明する文字列。</param>
    public SystemFileException(int errorCode, string message)
        : base(message)
    {
        ErrorCode = errorCode;
    }

    /// <summary>
    /// 指定したエラーコードを使用して、SystemFileExceptionクラスの新しいインスタンスを初期化します。
    /// </summary>
    /// <param name="errorCode">エラーコード。</param>
    public SystemFileException(int errorCode)
        : base(null, null)
    {
        // A null message makes the base class supply its default message, so only the code
        // identifies the error.
        ErrorCode = errorCode;
    }

    /// <summary>
    /// エラーコードを取得または設定します
    /// </summary>
    public int ErrorCode { get;   private set; }

    /// <summary>
    /// SerializationInfoに、ErrorCodeプロパティの値を設定します。
    /// </summary>
    /// <param name="info">オブジェクトに関するシリアル化またはデシリアル化に必要なデータを保持する SerializationInfo。</param>
    /// <param name="context">転送元または転送先に関するコンテキスト情報。</param>
    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        base.GetObjectData(info, context);
        // The base data must be written first, and the code is then added under the same key that
        // the protected constructor reads.
        info.AddValue("ErrorCode", ErrorCode);
    }
}
}
