/*
 * Holds the fixed vocabulary shared across the CAD integration: one delimiter character, a set of
 * message names, and integer codes for kinds of drawing. Every member is a compile-time constant
 * in a static class, so there is no state and no required order of calls. C# copies const values
 * into each assembly that references them when that assembly is built, so a changed value only
 * reaches other assemblies after they are rebuilt.
 */
namespace Shared.Cad
{
    public static class MessageTypes
    {
        /// <summary>
        /// Char 7 is the ASCII BEL control character, which ordinary typed text seldom contains, so
        /// it can divide fields without escaping as long as no field itself holds that character.
        /// </summary>
        public const char SEPARATOR = (char)7;


        /// <summary>
        /// Every message string from here on is spelled exactly like its constant name, so the text
        /// itself is the name. Matching against these values is exact, so a change of case or
        /// spelling in one value makes it differ from any copy of the old text.
        /// </summary>
        public const string ADD_DRAWING = "ADD_DRAWING";
        public const string ADD_PLACEHOLDER_DRAWING = "ADD_PLACEHOLDER_DRAWING";
        public const string DRAWING_ADDED_CONFIRMATION = "DRAWING_ADDED_CONFIRMATION";
        public const string OPEN_PROJECT = "OPEN_PROJECT";
        public const string OPEN_NEW_PROJECT = "OPEN_NEW_PROJECT";
        public const string PROJECT_OPENED = "PROJECT_OPENED";
        public const string IS_PROJECT_OPEN = "IS_PROJECT_OPEN";
        /// <summary>
        /// PROJECT_IS_READY and IS_PROJECT_READY differ only in word order, as do AQ8_IS_READY and
        /// IS_AQ8_READY below. They are separate values, so pick the exact one intended.
        /// </summary>
        public const string PROJECT_IS_READY = "PROJECT_IS_READY";
        public const string IS_PROJECT_READY = "IS_PROJECT_READY";
        public const string AQ8_IS_READY = "AQ8_IS_READY";
        public const string IS_AQ8_READY = "IS_AQ8_READY";
        public const string LOGIN_NEEDED = "LOGIN_NEEDED";
        public const string GET_LINE_ITEM_DETAILS = "GET_LINE_ITEM_DETAILS";
        public const string GET_LINE_ITEM_UTILS = "GET_LINE_ITEM_UTILS";
        public const string REMOVE_LINE_ITEM = "REMOVE_LINE_ITEM";
        public const string UPDATE_LINE_ITEM = "UPDATE_LINE_ITEM";
        public const string COPY_LINE_ITEM = "COPY_LINE_ITEM";
        public const string ADD_SPARE = "ADD_SPARE";
        public const string ADD_LINE_ITEM = "ADD_LINE_ITEM";
		public const string ADD_CUSTOM_LINE_ITEM = "ADD_CUSTOM_LINE_ITEM";
        public const string SAVE_PROJECT = "SAVE_PROJECT";
        public const string LINE_ITEM_ADDED = "LINE_ITEM_ADDED";
        /// <summary>
        /// These two request names share the single reply name REPLY_GET_DRAWING_DETAILS, and the
        /// two status requests below share REPLY_GET_DRAWING_STATUS_DETAILS, rather than each
        /// request having its own reply.
        /// </summary>
        public const string REQUEST_GET_DRAWING_DETAILS_FOR_CURRENT_DRAWING = "REQUEST_GET_DRAWING_DETAILS_FOR_CURRENT_DRAWING";
        public const string REQUEST_GET_DRAWING_DETAILS_FOR_PROJECT = "REQUEST_GET_DRAWING_DETAILS_FOR_PROJECT";
        public const string REPLY_GET_DRAWING_DETAILS = "REPLY_GET_DRAWING_DETAILS";
        public const string SET_DRAWING_DETAILS_FOR_CURRENT_DRAWING = "SET_DRAWING_DETAILS_FOR_CURRENT_DRAWING";
        public const string SET_DRAWING_DETAILS_FOR_PROJECT = "SET_DRAWING_DETAILS_FOR_PROJECT";
        public const string UPDATE_LINE_ITEM_STATUS = "UPDATE_LINE_ITEM_STATUS";
        public const string GET_LINE_ITEM_STATUS_DETAILS = "GET_LINE_ITEM_STATUS_DETAILS";
        public const string REQUEST_GET_DRAWING_STATUS_DETAILS_FOR_CURRENT_DRAWING = "REQUEST_GET_DRAWING_STATUS_DETAILS_FOR_CURRENT_DRAWING";
        public const string REQUEST_GET_DRAWING_STATUS_DETAILS_FOR_PROJECT = "REQUEST_GET_DRAWING_STATUS_DETAILS_FOR_PROJECT";
        public const string REPLY_GET_DRAWING_STATUS_DETAILS = "REPLY_GET_DRAWING_STATUS_DETAILS";
        public const string SET_DRAWING_STATUS_DETAILS_FOR_CURRENT_DRAWING = "SET_DRAWING_STATUS_DETAILS_FOR_CURRENT_DRAWING";
        public const string SET_DRAWING_FULL_DETAILS_FOR_PROJECT = "SET_DRAWING_FULL_DETAILS_FOR_PROJECT";
        public const string DRAW_SCHEDULE = "DRAW_SCHEDULE";
        public const string GET_SCHEDULE = "GET_SCHEDULE";
        public const string GET_CONNECTION_DETAILS = "GET_CONNECTION_DETAILS";
        public const string UNLINK_DRAWING = "UNLINK_DRAWING";
        public const string LINK_DRAWING = "LINK_DRAWING";
        public const string UPDATE_AQ8 = "UPDATE_AQ8";
        public const string SAVE_DRAWING = "SAVE_DRAWING";
        public const string SAVE_DRAWING_AS = "SAVE_DRAWING_AS";
        public const string SHUTDOWN_INPLACE_INSTANCE = "SHUTDOWN_INPLACE_INSTANCE";
        public const string LINK_CLOUD_MEDIA = "LINK_CLOUD_MEDIA";
        public const string ACTIVATE_DRAWING = "ACTIVATE_DRAWING";
        public const string OPEN_DRAWING = "OPEN_DRAWING";
        public const string REQUEST_USER_ID = "REQUEST_USER_ID";
        public const string ATTACH_DRAWING_TO_PROJECT = "ATTACH_DRAWING_TO_PROJECT";

        public const string UPDATE_PROJECT_DRAWING = "UPDATE_PROJECT_DRAWING";

        public const string GET_ELEVATIONS = "GET_ELEVATIONS";
        public const string ADD_MISSING_ITEMS_TO_DRAWING = "ADD_MISSING_ITEMS_TO_DRAWING";
        public const string ZOOM_TO_SELECTED_ITEMS = "ZOOM_TO_SELECTED_ITEMS";
        public const string CHECK_AQD_SUBSCRIPTION = "CHECK_AQD_SUBSCRIPTION";
        public const string LINK_ITEM_TO_BLOCK = "LINK_ITEM_TO_BLOCK";
        public const string GET_LINE_ITEMS_FOR_LINKING = "GET_LINE_ITEMS_FOR_LINKING";
        public const string OPEN_CATALOG = "OPEN_CATALOG";
		public const string GET_FULL_LINEITEMS_FOR_LINKING = "GET_FULL_LINEITEMS_FOR_LINKING";
        public const string GET_SCHEDULE_FOR_TEMPLATE = "GET_SCHEDULE_FOR_TEMPLATE";
        public const string DRAW_SCHEDULE_FOR_TEMPLATE = "DRAW_SCHEDULE_FOR_TEMPLATE";
        public const string POST_DRAWING_DETAILS_FOR_VALIDATION = "POST_DRAWING_DETAILS_FOR_VALIDATION";
        public const string POST_DRAWING_FULL_DETAILS_FOR_VALIDATION = "POST_DRAWING_FULL_DETAILS_FOR_VALIDATION";
        public const string GET_PROJECT_NAME = "GET_PROJECT_NAME";
		public const string GET_PROJECT_NAME_INFO = "GET_PROJECT_NAME_INFO";
        public const string DRAWING_DETAILS_INCLUDE_STATUS = "DRAWING_DETAILS_INCLUDE_STATUS";
        public const string SIDE_VIEWS_ENABLED = "SIDE_VIEWS_ENABLED";
        public const string GET_SIDE_VIEWS = "GET_SIDE_VIEWS";
        public const string GET_3D = "GET_3D";
        public const string ZOOM_TO_SCHEDULE = "ZOOM_TO_SCHEDULE";
        public const string REQUEST_SESSION_ID = "REQUEST_SESSION_ID";
        public const string NEW_GROUP_HEADERS = "NEW_GROUP_HEADERS";
        public const string GET_AQD_SESSION_INFO = "GET_AQD_SESSION_INFO";



        /// <summary>
        /// The drawing kind codes are not sequential: the PLAN pair uses 0 and 5, the ELEVATION
        /// pair 1 and 4, and the REVIT_FAMILY pair 3 and 6, while 2 is not assigned here. A new
        /// code must be checked against all of these rather than taken as the next number.
        /// </summary>
        public const int PLAN_DRAWING = 0;
        public const int PLAN2_DRAWING = 5;
        public const int ELEVATION_DRAWING = 1;
        public const int ELEVATION2_DRAWING = 4;
        public const int REVIT_FAMILY = 3;
        public const int REVIT_FAMILY2 = 6;
        /// <summary>
        /// CUSTOM_PLACEHOLDER stands apart at 100, leaving 7 through 99 unassigned between it and
        /// the other codes.
        /// </summary>
        public const int CUSTOM_PLACEHOLDER = 100;
    }
}
