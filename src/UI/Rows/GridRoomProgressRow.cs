/*
 * Grid row for one room in the room-progress list. Index 0 is the current room, 1 and 2 are the
 * next choices, and higher indices can only be chosen when teleporting is allowed. SetVisual
 * decides what the player may see from the character's params and the current room's param. It
 * shows up to three event icons, a state icon and a mission marker, and tints the row by room
 * color. It also subscribes itself to scout changes, so the row redraws when those change.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

public class GridRoomProgressRow : GridRowBase<GridRoomProgressRow.RoomRowData> {
	public Text LblCurrent;
	public Button BtnSelect;

	public Image ImgBack;

	public Image IconMission;
	public Text LblColor;
	public GridRoomTypeRow[] TypesIcons;

	public override void SetVisual(){
		base.SetVisual();
        bool VisibleTypeOnThis = true;
        bool RevealObjects = true;
		bool ChangeColor = false;

        // Rows past index 2 hide their contents by default. Scout, or standing in "RoomTorch",
        // reveals them and also turns on color tinting.
        if( ThisData.index > 2 )VisibleTypeOnThis = false;
        if( ControllerMain.CurrentChara.CharaBattler.HasParam("Scout") || ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomTorch" ){
            VisibleTypeOnThis = true;
			ChangeColor = true;
        }

        if( ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomChamber" || ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomNest" ){
            VisibleTypeOnThis = true;
        }

        // Only the two next rooms are clickable by default. Teleporting opens every row except the
        // current room.
        BtnSelect.interactable = ThisData.index == 1 || ThisData.index == 2;
        if(ControllerMain.CanTeleport() && ThisData.index != 0 ){
            BtnSelect.interactable = true;
        }



            LblCurrent.text = L.S("WORD_CURRENT_POINT");
            LblCurrent.gameObject.SetActive( ThisData.index == 0 );



		// Writes to the shared room data: with "Through", the room stays marked open for every
		// later reader, not just this row.
		if(ControllerMain.CurrentChara.CharaBattler.HasParam("Through")){
			ThisData.ThisRoom.Closed = false;
		}
        // With "Grate", the first next room cannot be selected and its contents are hidden, unless
        // "Through" also applies.
        if( ThisData.index == 1 && ControllerMain.CurrentChara.CharaBattler.HasParam("Grate") && !ControllerMain.CurrentChara.CharaBattler.HasParam("Through") ){
            BtnSelect.interactable = false;
            RevealObjects = false;
		}
        if( ThisData.ThisRoom.Closed && !ControllerMain.CurrentChara.CharaBattler.HasParam("Through") ){
            RevealObjects = false;
        }
		// All icons are hidden first, so icons from an earlier draw of this row do not stay
		// visible.
		for(int i=0;i<TypesIcons.Length;i++){
			TypesIcons[i].gameObject.SetActive(false);
		}
		IconMission.gameObject.SetActive(false);

		// Trims the stored room's event list to its first three events. This also changes the data
		// that other code reads.
		if( ThisData.ThisRoom.NewRoomEvents.Count > 3 ){
			ThisData.ThisRoom.NewRoomEvents = ThisData.ThisRoom.NewRoomEvents.Take(3).ToList();
		}

        if( !RevealObjects ){
            LblCurrent.gameObject.SetActive(false);
        }else if( VisibleTypeOnThis ){ 
			LblColor.gameObject.SetActive( true );
			for(int i=0;i<TypesIcons.Length;i++){
				GridRoomTypeRow GRTR = TypesIcons[i];
				// Closed rooms and rooms whose param is "RoomClosed" show no event icons. Other
				// rooms get one icon per event, up to the number of icon slots.
				if(ThisData.ThisRoom.RoomParam() == "RoomClosed"){continue;}
				if(ThisData.ThisRoom.Closed){continue;}
				if(ThisData.ThisRoom.NewRoomEvents.Count <= i ){continue;}

				if(ThisData.ThisRoom.NewRoomEvents.Count > i){
					GRTR.gameObject.SetActive(true);
					GRTR.SetRoomData(ThisData.ThisRoom.NewRoomEvents[i].RoomType);
				}
			}
			// The state icon goes in the slot right after the last event icon: with 2 events it is
			// TypesIcons[2].
			if( ThisData.ThisRoom.RoomState != 0 )
				TypesIcons[ ThisData.ThisRoom.NewRoomEvents.Count].SetRoomState(ThisData.ThisRoom.ThisRoomState());


				// A mission on the room's color key comes before a mission on the room-state
				// master's ID.
				if( Singleton<UserData>.Instance.HasMissionForMaster(":Room" + ThisData.ThisRoom.RoomColor) ){
					IconMission.gameObject.SetActive(true);
				}else if ( ThisData.ThisRoom.ThisRoomState() != null && Singleton<UserData>.Instance.HasMissionForMaster(ThisData.ThisRoom.ThisRoomState().ID) ){
					IconMission.gameObject.SetActive(true);
				}

		}else{
			LblColor.gameObject.SetActive( false );
			LblCurrent.text = L.S("WORD_CANT_SEE");
            LblCurrent.gameObject.SetActive( true );
		}
		if(RevealObjects){
			// Colors 1 to 6 get a dark background and a bright label. Any other value falls back
			// to black with a gray label. Without ChangeColor, both are black.
			if(ChangeColor == true){
				switch(ThisData.ThisRoom.RoomColor){
					case 1:
						ImgBack.color = new Color(0.2f,0,0);
						LblColor.color = new Color(1,0,0);
						break;
                    case 2:
						ImgBack.color = new Color(0,0.1f,0);
						LblColor.color = new Color(0,1,0);
                        break;
					case 3:
						ImgBack.color = new Color(0,0,0.2f);
						LblColor.color = new Color(0,0,1);
						break;
					case 4:
						ImgBack.color = new Color(0.1f,0,0.1f);
						LblColor.color = new Color(1,0,1);
						break;
					case 5:
						ImgBack.color = new Color(0.1f,0.1f,0);
						LblColor.color = new Color(1,1,0);
						break;
					case 6:
						ImgBack.color = new Color(0,0.1f,0.1f);
						LblColor.color = new Color(0,1,1);
						break;
					default:
						ImgBack.color = Color.black;
						LblColor.color = new Color(0.3f,0.3f,0.3f);
						break;
				}
			}else{
				ImgBack.color = Color.black;
				LblColor.color = Color.black;
			}
		}else{
			// Hidden rooms are drawn light gray.
			LblColor.color = new Color(0.8f,0.8f,0.8f);
			ImgBack.color = new Color(0.8f,0.8f,0.8f);
		}
		// Removing the listener before adding it keeps repeated SetVisual calls from stacking more
		// than one subscription.
		ControllerMain.CurrentChara.CharaBattler.OnChangeScout().RemoveListener( SetVisual );
		ControllerMain.CurrentChara.CharaBattler.OnChangeScout().AddListener( SetVisual );
	}
	public override void OnClickEvent(){
		base.OnClickEvent();
        // This check uses the Grate param's value being > 0, while SetVisual uses
        // HasParam("Grate").
        if( ThisData.index == 1 &&  ControllerMain.CurrentChara.CharaBattler.GetParamValue("Grate") > 0 && !ControllerMain.CurrentChara.CharaBattler.HasParam("Through") ) return;
        if(ThisData.ThisRoom.Closed){return;}
        if( ThisData.index == 1 || ThisData.index == 2 ){
			// The index is moved down by one, so row 1 selects choice 0 and row 2 selects choice
			// 1.
			FindObjectOfType<RoomProgressManager>().OnClickSelectNextRoom( ThisData.index - 1 );
        }else if(ControllerMain.CanTeleport() && ThisData.index > 2 ){
            FindObjectOfType<RoomProgressManager>().OnClickSelectNextRoom( ThisData.index - 1 );
        }
	}
	public class RoomRowData : RowDataBase{
		public StoredRoomData ThisRoom;
		public int index;
	}
}
