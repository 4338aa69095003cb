typedef unsigned short AECHAR;
struct pt { int x, y; };
AECHAR title[4] = { 'H', 'i', 0, '!' };

int show(struct pt p, AECHAR *name)
{
    int total = p.x + p.y;
    return total;
}

int main(void)
{
    AECHAR *name = title;
    struct pt p = { 3, 4 };
    int count = 7;
    return show(p, name) - count;
}
