using System;
using System.Threading;

using CutterProtocol2.Types;

namespace CutterProtocol2 {

	namespace Channel {

		/// <summary>
		/// 応答待ちスロットの基底クラスです.
		/// </summary>

		internal abstract class RequestSlot{

			/// <summary>
			/// 送信リクエストパケットの開始タイムスタンプです.
			/// </summary>

			protected DateTime		mStart = DateTime.Now;

			/// <summary>
			/// 送信リクエストパケットの有効時間です.
			/// </summary>

			protected TimeSpan		mTimeout = TimeSpan.FromSeconds(1);

			/// <summary>
			/// タイムアウト検査用のタイマです.
			/// </summary>

			internal	Timer		mTimer;

			/// <summary>
			/// 送信リクエストパケットです.
			/// </summary>

			protected Packet		mPacket;

			/// <summary>
			/// 再送回数です.
			/// </summary>

			protected int			mRetries;

		  internal
			/// <summary>
			/// コンストラクタです.
			/// </summary>

			RequestSlot(Packet packet, TimeSpan timeout, int retries){

				mPacket = packet;

				mTimeout = timeout;

				mRetries = retries;

			}

			/// <summary>
			/// デストラクタです.
			/// </summary>

			~RequestSlot(){

				Stop();

			}

		  internal
			/// <summary>
			/// このスロットを開始します.
			/// </summary>

			void Start(){

				mStart = DateTime.Now;

			}

		  internal
			/// <summary>
			/// このスロットを終了します.
			/// </summary>

			void Stop(){

				// Setting retries to -1 makes CanRetry false and every later Retry false, so a
				// stopped slot is never resent.
				mRetries	= -1;

				if(	mTimer == null){

					return;

				}

				mTimer.Dispose();

				// Cleared so a second Stop returns early.
				mTimer		= null;

			}

		  internal
			/// <summary>
			/// 再送回数を減らします.
			/// </summary>

			bool Retry(){

				// Decrements before testing: with retries 2, calls return true, true, then false.
				return (--mRetries >= 0);

			}

		  internal
			/// <summary>
			/// 再送可能か検査します.
			/// </summary>

			bool CanRetry(){

				return (mRetries >= 0 );

			}

		  internal
			/// <summary>
			/// このスロットが有効か検査します.
			/// </summary>

			bool Valid(){

				// The window runs from the last Start; with a 1 second timeout the slot is valid
				// until just before start plus 1 second.
				return (DateTime.Now < mStart.Add(mTimeout));

			}

		  internal
			/// <summary>
			/// パケット情報を取得します.
			/// </summary>

			Packet GetPacket(){

				return mPacket;

			}

		  internal
			/// <summary>
			/// タイムアウト値を取得します.
			/// </summary>

			TimeSpan GetTimeout(){

				return mTimeout;

			}

			/// <summary>
			/// 応答が到着したときのハンドラを非同期で実行します.
			/// </summary>

			internal
			void InvokeResponseHandler(ResponseHandler handler, Packet response){
				try{

					// The handler travels as AsyncState so EndInvoke can recover it and complete
					// the call.
					handler.BeginInvoke(response, mPacket, 
						new AsyncCallback(EndInvoke), handler);

				} catch (Exception){

					// If the background call cannot begin, the handler runs on this thread; its
					// exceptions are discarded.
					try{
						handler.Invoke(response, mPacket);

					} catch (Exception){

						//	なにもしない.
					}
				}
			}

		  internal
			void EndInvoke(IAsyncResult res){
				//
				//	非同期呼び出しのハンドラを取得して呼び出しを完了する.
				//
				try{

					ResponseHandler	rh = 
						(ResponseHandler)res.AsyncState;

					rh.EndInvoke(res);

				}catch (Exception ){

					//	なにもしない.
				}			
			}


			/// <summary>
			/// 応答パケットに対する処理を行います.
			/// </summary>

			abstract
			internal void HandleResponse(Packet response);

		}
	}
}
