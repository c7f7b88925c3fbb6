namespace dlman;

// A real bookshelf's name; its titles are the server's, so they are only shown.
public class BookshelfSettingView : StudentBookshelfSettingView {
    public BookshelfSettingView(DlManApp app, int index) : base(app, index, true) {
    }
}
