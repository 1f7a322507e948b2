/*
 * Carries what one chat row needs: the cell type, the message (null allowed by the default), a
 * size, an optional side color, and SharedFile and Texture slots that ChatCellView fills once it
 * has fetched them.
 */
using UnityEngine;

namespace App
{
    public class ChatData
    {
        public enum CellType
        {
            SenderText,
            ReceiverText,
            SenderFile,
            ReceiverFile,
            SenderImage,
            ReceiverImage,
            ServiceMessage,
            HeaderDate,
		    HeaderName,
		    Spacer,
        }

        public CellType cellType;
        public Message message;
        public float cellSize;
        public Color Color;
        public bool UseColor;
        public SharedFile SharedFile;
        public Texture Texture;
        
        public ChatData(CellType cellType, Message message = null, float cellSize = 0f)
        {
            this.cellType = cellType;
            this.message = message;
            this.cellSize = cellSize;

            UseColor = false;
        }
        
        public ChatData(CellType cellType, Message message, float cellSize, Color color)
        {
            this.cellType = cellType;
            this.message = message;
            this.cellSize = cellSize;
            Color = color;

            // Only this constructor turns UseColor on, so the side panel is tinted only for rows
            // built with a color.
            UseColor = true;
        }
    }
}
