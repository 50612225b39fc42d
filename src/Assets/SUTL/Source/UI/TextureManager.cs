/*
 * Loads textures and sprites from asset bundles, or a texture from a URL, and assigns them to UI
 * images. Bundle results are cached in two static dictionaries, keyed by texture key and by
 * file/key. Each Set method first makes the target fully transparent and then calls the matching
 * Load method. On success it assigns the asset, resizes the image to native size and applies the
 * finish color. Outcomes reach OnEnd as true or false through AsyncManager.RunBoolReturn. A cache
 * hit answers synchronously, while a miss goes through AssetBundleManager and stores the result
 * before answering.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Events;

public class TextureManager : Singleton< TextureManager >
{
	public static void SetImage( RawImage Target, string key ) { SetImage( Target, key, Color.white ); }

	public static void SetImage( RawImage Target, string key, Color FinishColor, UnityAction<bool> OnEnd = null )
	{
		// When bundles are not ready, OnEnd gets false and the target is left untouched.
		if( !AssetBundleManager.Instance.BundlesPrepared )
		{
			AsyncManager.RunBoolReturn( OnEnd, false );
			return;
		}

		// A null target returns without ever calling OnEnd.
		if( object.ReferenceEquals( Target, null ) )
			return;

		// 準備
		Target.color = new Color( 0,0,0,0 );

		LoadTexture( key, (r, tex)=>{
			if( r )
			{
				// The target is checked again because this callback may run after the load
				// finishes later.
				if( object.ReferenceEquals( Target, null ) )
				{
					Debug.LogWarning( "TextureManager SetImage Canceled! @" + key );
					AsyncManager.RunBoolReturn( OnEnd, false );
				}
				else
				{
					try
					{
						Target.texture = tex;
						// A null asset leaves the image transparent but still reports success.
						if( Target.texture == null )
						{
							Target.color = new Color( 0,0,0,0 );
						}
						else
						{
							Target.SetNativeSize();
							Target.color = FinishColor;
						}
						AsyncManager.RunBoolReturn( OnEnd, true );
					}
					catch( System.Exception e )
					{
						Debug.LogWarning( e.ToString() );
						AsyncManager.RunBoolReturn( OnEnd, false );
					}
				}
			}
			else
			{
				AsyncManager.RunBoolReturn( OnEnd, false );
			}
		});
	}

	public static void LoadTexture( string key, UnityAction<bool, Texture> OnEnd )
	{
		if( TexturePool.ContainsKey( key ) )
		{
			OnEnd( true, TexturePool[ key ] );
			return;
		}

		AssetBundleManager.GetAsset<Texture>( AssetBundleManager.FILE_TEXTURE, key, (r, tex)=>{
			if( !r )
			{
				Debug.LogWarning( "TextureManager LoadTexture Failed! @" + key );
				OnEnd( false, null );
				return;
			}
			// Only successful loads are cached, so a failed key is tried again on the next call.
			TexturePool[ key ] = tex;
			OnEnd( true, tex );
		});
	}


	public const string FILE_ATLAS_ICON = "IconAtlas";

	public static void SetSpriteImage( Image Target, string file, string key ) { SetSpriteImage( Target, file, key, Color.white ); }

	public static void SetSpriteImage( Image Target, string file, string key, Color FinishColor, UnityAction<bool> OnEnd = null )
	{
		if( !AssetBundleManager.Instance.BundlesPrepared )
		{
			AsyncManager.RunBoolReturn( OnEnd, false );
			return;
		}

		if( object.ReferenceEquals( Target, null ) )
			return;

		// 準備
		Target.color = new Color( 0,0,0,0 );

		LoadSprite( file, key, ( r, tex ) =>
		{
			if( r )
			{
				if( object.ReferenceEquals( Target, null ) )
				{
					Debug.LogWarning( "TextureManager SetSpriteImage Canceled! @" + key );
					AsyncManager.RunBoolReturn( OnEnd, false );
				}
				else
				{
					try
					{
						Target.sprite = tex;
						if( Target.sprite == null )
						{
							Target.color = new Color( 0, 0, 0, 0 );
						}
						else
						{
							Target.SetNativeSize();
							Target.color = FinishColor;
						}
						AsyncManager.RunBoolReturn( OnEnd, true );
					}
					catch( System.Exception e )
					{
						Debug.LogWarning( e.ToString() );
						AsyncManager.RunBoolReturn( OnEnd, false );
					}
				}
			}
			else
			{
				AsyncManager.RunBoolReturn( OnEnd, false );
			}
		} );
	}

	public static Dictionary< string, Sprite > SpritePool = new Dictionary<string, Sprite>();

	public static void LoadSprite( string file, string key, UnityAction<bool, Sprite> OnEnd )
	{
		if( SpritePool == null )
			SpritePool = new Dictionary<string, Sprite>();

		// File and key are combined so the same key in different files is cached separately; for
		// example, IconAtlas and sword give IconAtlas/sword.
		string poolKey = file + "/" + key;
		if( SpritePool.ContainsKey( poolKey ) )
		{
			OnEnd( true, SpritePool[ poolKey ] );
			return;
		}

		AssetBundleManager.GetAssetSprite( AssetBundleManager.FILE_TEXTURE, file, key, ( r, spr ) =>
		{
			if( !r )
			{
				Debug.LogWarning( "TextureManager LoadSprite Failed! @" + key );
				OnEnd( false, null );
				return;
			}
			SpritePool[ poolKey ] = spr;
			OnEnd( true, spr );
		} );
	}

	public static void SetImageByURL( RawImage Target, string url, Color FinishColor, UnityAction<bool> OnEnd = null )
	{
		// Unlike the bundle methods, this path neither checks bundle readiness nor caches
		// anything. Because the method is static, the coroutine runs on the singleton instance.
		Target.color = new Color( 0,0,0,0 );
		Singleton< TextureManager >.Instance.StartCoroutine( _SetImageByURL( Target, url, FinishColor, OnEnd ) );
	}

	static IEnumerator _SetImageByURL( RawImage Target, string url, Color FinishColor, UnityAction<bool> OnEnd = null )
	{
		using (WWW w = new WWW(url))
		{
			yield return w;
			if (!string.IsNullOrEmpty(w.error))
			{
				Debug.LogWarning("TextureManager _SetImageByURL Failed! @" + url + "\n" + w.error );
				AsyncManager.RunBoolReturn( OnEnd, false );
				yield break;
			}

			// A null target still reports success once the download itself succeeded.
			if( Target != null )
			{
				Target.texture = w.texture;
				if( Target.texture == null )
				{
					Target.color = new Color( 0,0,0,0 );
				}
				else
				{
					Target.SetNativeSize();
					Target.color = FinishColor;
				}
			}
			AsyncManager.RunBoolReturn( OnEnd, true );
		}
	}


	public static Dictionary< string, Texture > TexturePool = new Dictionary<string, Texture>();

}
