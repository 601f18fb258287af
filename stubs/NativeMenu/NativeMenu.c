/* Stand-in for the native menu bar library that NativeMenu.cs calls (see README.md): keeps the menus it is given. */
#include <stdlib.h>
#include <string.h>

typedef struct
{
    char *menu, *submenu, *subSubmenu, *shortcut;
    int index, hasSubmenus;
    unsigned int code;
} Item;

static Item *items;
static int count, capacity;
static char *checkedItem;
static char chosen[260];

static char *Copy(const char *s)
{
    return strdup(s ? s : "");
}

/* An item's action is its own (deepest) name. */
static const char *ActionOf(const Item *it)
{
    return it->subSubmenu[0] ? it->subSubmenu : it->submenu[0] ? it->submenu : it->menu;
}

void CleanData(void)
{
    int i;
    for (i = 0; i < count; i++)
    {
        free(items[i].menu); free(items[i].submenu); free(items[i].subSubmenu); free(items[i].shortcut);
    }
    free(items);
    free(checkedItem);
    items = NULL; checkedItem = NULL; count = capacity = 0; chosen[0] = 0;
}

void StartMenu(void)
{
    CleanData();
}

void AddMenu(const char *menu, const char *submenu, const char *subSubmenu, int index, const char *shortcutCode,
             unsigned int code, int hasSubmenus)
{
    Item *it;
    if (count == capacity)
    {
        capacity = capacity ? capacity * 2 : 16;
        items = realloc(items, capacity * sizeof(Item));
    }
    it = &items[count++];
    it->menu = Copy(menu); it->submenu = Copy(submenu); it->subSubmenu = Copy(subSubmenu);
    it->shortcut = Copy(shortcutCode); it->index = index; it->code = code; it->hasSubmenus = hasSubmenus;
}

void CheckMenu(const char *submenuStr)
{
    free(checkedItem);
    checkedItem = Copy(submenuStr);
}

/* Copies the chosen action (once) into the caller's buffer of 260 chars, else an empty string. */
void GetAction(char *strAct)
{
    if (!strAct)
        return;
    strcpy(strAct, chosen);
    chosen[0] = 0;
}

/* The stand-in's own entry, in place of a click: returns 1 if an item with that action was added. */
int ChooseMenuItem(const char *action)
{
    int i;
    for (i = 0; action && i < count; i++)
    {
        if (!items[i].hasSubmenus && strcmp(ActionOf(&items[i]), action) == 0)
        {
            strncpy(chosen, action, sizeof(chosen) - 1);
            chosen[sizeof(chosen) - 1] = 0;
            return 1;
        }
    }
    return 0;
}
