/*
 * Grid row for a dictionary-style entry. A row that is not opened shows "????" and the closed
 * label, and hides both images. An opened row shows its title and either an atlas icon or a raw
 * texture, and the image is loaded 0.1 seconds later. A tap can open the texture viewer or a
 * dialog with the description, depending on the row's flags.
 */
using UnityEngine;
using UnityEngine.UI;

public class GridAnyDictRow : GridRowBase<GridAnyDictRow.DictRowData>{
	public Text LblTitle;
    public Text LblClosed;
    public Image ImgIcon;
    public RawImage ImgVisual;
    /// <summary>
    /// When a row has both, IconPath wins over TexturePath. An opened row with neither path leaves
    /// both images as they already were.
    /// </summary>
    public override void SetVisual(){
        base.SetVisual();
        LblTitle.text = ThisData.Opened  ? ThisData.TitleName : "????" ;
        LblClosed.gameObject.SetActive( !ThisData.Opened );
        if(!string.IsNullOrEmpty(ThisData.IconPath) && ThisData.Opened){
            ImgIcon.gameObject.SetActive( true );
            ImgVisual.gameObject.SetActive( false );
            // The icon is made transparent so nothing shows until the delayed call asks for the
            // sprite. The lambda reads ThisData when it runs, not when it is scheduled.
            ImgIcon.color = Color.clear;
            AsyncManager.AddDelayedAction( 0.1f, ()=>{
                TextureManager.SetSpriteImage(ImgIcon, "IconAtlas", ThisData.IconPath);
            } );
        }else if(!string.IsNullOrEmpty( ThisData.TexturePath ) && ThisData.Opened ){
			ImgIcon.gameObject.SetActive( false );
			ImgVisual.gameObject.SetActive( true );
            ImgVisual.color = Color.clear;
            AsyncManager.AddDelayedAction( 0.1f, ()=>{
                TextureManager.SetImage(ImgVisual, ThisData.TexturePath);
            } );
        }else if(!ThisData.Opened){
            ImgIcon.gameObject.SetActive( false );
			ImgVisual.gameObject.SetActive( false );
        }

        if( S.N( ThisData.IconPath ) ){
            ImgIcon.color = Color.clear;
        }
        if( S.N( ThisData.TexturePath ) ){
            ImgVisual.color = Color.clear;
        }
	}
	public override void OnClickEvent(){
		base.OnClickEvent();
        // Order matters: rows that are not opened ignore taps, and TouchToOpen = false stops all
        // further handling. ViewImage is checked before the description text.
        if( !ThisData.Opened )return;
        if( !ThisData.TouchToOpen ){
            return;
        }else if(ThisData.ViewImage){
            DictVisualManager.OpenDialog( ThisData.TexturePath );
        }else if(!S.N( ThisData.DescBody ) ){
			DialogManager.OpenDialog( ThisData.DescBody, L.S("WORD_CLOSE") );
		}
	}
	/// <summary>
	/// Unlike OnClickEvent, this skips the Opened and TouchToOpen checks and only needs a
	/// description body.
	/// </summary>
	public void OnOpenReadDesc(){
		if(!S.N(ThisData.DescBody)){
			DialogManager.OpenDialog( ThisData.DescBody, L.S("WORD_CLOSE") );
		}
	}
	/// <summary>
	/// Per-row data. Opened picks the hidden or revealed look. TouchToOpen is true unless it is set
	/// otherwise.
	/// </summary>
	public class DictRowData : RowDataBase{
		public string TitleName;
		public string IconPath;
        public string TexturePath;
		public string DescBody;
		public string IncludeBody;
		public ExMasterData ThisMaster;
        public bool ViewImage;
        public bool Opened;
        public bool TouchToOpen = true;
	}
}
