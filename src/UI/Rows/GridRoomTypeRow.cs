using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows a room type, or a room-state master, as a localized label and an atlas icon.
/// </summary>
public class GridRoomTypeRow : MonoBehaviour {
	public Text LblName;
	public Image ImgIcon;

	/// <summary>
	/// Maps a room-type string to a label key and an icon key. Some types share an entry: "pbattle"
	/// and "prophet" show the same prophet label and icon; "roamer", "karma-battle" and "pcorpse"
	/// share a player-corpse icon; the three "d-boss" types share the dungeon-boss icon. A type
	/// that matches no case leaves the label and icon unchanged.
	/// </summary>
	public void SetRoomData(string RoomType){
		switch(RoomType){
			case "battle":
				LblName.text = L.S("WORD_ENEMY") ;
				// The icon name is itself read from localization, so each language can point to a
				// different sprite.
				TextureManager.SetSpriteImage(ImgIcon, "IconAtlas", L.S("WORD_IMAGE_ICON_ENEMY"));
				break;
			case "risky":
				// "risky" shows the same label as "battle" but uses a different icon.
				LblName.text = L.S("WORD_ENEMY") ;
				TextureManager.SetSpriteImage(ImgIcon, "IconAtlas", L.S("WORD_IMAGE_ICON_RISKY_ENEMY"));
				break;
			case "seasonboss":
				LblName.text = L.S("WORD_SEASON_BOSS") ;
				TextureManager.SetSpriteImage(ImgIcon, "IconAtlas", L.S("WORD_IMAGE_ICON_SEASON_BOSS"));
				break;
			case "sbattle":
				LblName.text = L.S("WORD_SPECIAL_ENEMY") ;
				TextureManager.SetSpriteImage(ImgIcon, "IconAtlas", L.S("WORD_IMAGE_ICON_RARE_ENEMY"));
				break;
			case "boss":
				LblName.text = L.S("WORD_BOSS") ;
				TextureManager.SetSpriteImage(ImgIcon, "IconAtlas", L.S("WORD_IMAGE_ICON_BOSS"));
				break;
			case "disaster":
				LblName.text = L.S("WORD_DISASTER") ;
				TextureManager.SetSpriteImage(ImgIcon, "IconAtlas", L.S("WORD_IMAGE_ICON_DISASTER"));
				break;
			case "pbattle":
			case "prophet":
				LblName.text = L.S("WORD_PROPHET");
				TextureManager.SetSpriteImage(ImgIcon, "IconAtlas", L.S("WORD_IMAGE_ICON_PROPHET_ENEMY"));
				break;
			case "conquest":
				LblName.text = L.S("WORD_CONQUEST") ;
				TextureManager.SetSpriteImage(ImgIcon, "IconAtlas", L.S("WORD_IMAGE_ICON_CONQUEST"));
				break;
			case "coapse":
				// "coapse" and the player-corpse group below share this label key but use
				// different icons.
				LblName.text = L.S("WORD_COPRSE") ;
				TextureManager.SetSpriteImage(ImgIcon, "IconAtlas", L.S("WORD_IMAGE_ICON_CORPSE"));
				break;
			case "roamer":
			case "karma-battle":
			case "pcorpse":
				LblName.text = L.S("WORD_COPRSE") ;
				TextureManager.SetSpriteImage(ImgIcon, "IconAtlas", L.S("WORD_IMAGE_ICON_PLAYER_CORPSE"));
				break;
			case "event":
				LblName.text = L.S("WORD_EVENT") ;
				TextureManager.SetSpriteImage(ImgIcon, "IconAtlas", L.S("WORD_IMAGE_ICON_EVENT"));
				break;
        case "e-nightmare":
				LblName.text = L.S("WORD_DUNGEON_HARD") ;
				TextureManager.SetSpriteImage(ImgIcon, "IconAtlas", L.S("WORD_IMAGE_ICON_NIGHTMARE"));
				break;
        case "e-hell":
				LblName.text = L.S("WORD_DUNGEON_HELL") ;
				TextureManager.SetSpriteImage(ImgIcon, "IconAtlas", L.S("WORD_IMAGE_ICON_HELL"));
				break;
        case "e-karma":
				LblName.text = L.S("WORD_DUNGEON_KARMA") ;
				TextureManager.SetSpriteImage(ImgIcon, "IconAtlas", L.S("WORD_IMAGE_ICON_KARMA"));
				break;
        case "d-boss":
        case "d-boss-battle":
        case "d-boss-after":
				LblName.text = L.S("WORD_BOSS") ;
				TextureManager.SetSpriteImage(ImgIcon, "IconAtlas", L.S("WORD_IMAGE_ICON_DUNGEON_BOSS"));
				break;
		}
	}

	/// <summary>
	/// Activates the slot even when state is null, and then leaves its label and icon unchanged.
	/// </summary>
	public void SetRoomState(ExMasterData state){
		gameObject.SetActive(true);
        // With the "Royalroad" param, the label comes from one fixed master-name key. The atlas
        // name is read from localization, and only the image name comes from the state.
        if( ControllerMain.CurrentChara != null && ControllerMain.CurrentChara.CharaBattler != null && ControllerMain.CurrentChara.CharaBattler.HasParam("Royalroad") && state != null ){
            LblName.text = L.S("MasterName-EFL00009");
            TextureManager.SetSpriteImage(ImgIcon, L.S("WORD_IMAGE_ROYAL_ROAD"), state.DispImage);
        }else if( state != null ){
            LblName.text = state.DispName;
		    TextureManager.SetSpriteImage(ImgIcon, "IconAtlas", state.DispImage);
        }
    }
}
