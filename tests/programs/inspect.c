#include <stdlib.h>

typedef unsigned short AECHAR;
struct pt { int x, y; };

int show(struct pt p, AECHAR *name)
{
    int total = p.x + p.y;
    return total;
}

int main(void)
{
    AECHAR *name = malloc(8 * sizeof(AECHAR));
    name[0] = 'H';
    name[1] = 'i';
    name[2] = 0;
    struct pt p = { 3, 4 };
    int count = 7;
    return show(p, name) - count;
}
