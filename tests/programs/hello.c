#include <stdio.h>

struct pt { int x, y; };

int add(int a, int b)
{
    int sum = a + b;
    return sum;
}

int main(int argc, char **argv)
{
    struct pt p = { 3, 4 };
    int total = add(p.x, p.y);
    total = add(total, 1);
    printf("total %d\n", total);
    return 0;
}
